using System;
using Selravo.Pulse.Application.Certificates;

namespace Selravo.Pulse.Services.Certificates;

/// <summary>
/// Event arguments for certificate change notifications
/// </summary>
public class CertificateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Type of change that occurred
    /// </summary>
    public CertificateChangeType ChangeType { get; set; }

    /// <summary>
    /// Certificate information after the change (null if deleted)
    /// </summary>
    public PulseCertificateInfo CertificateInfo { get; set; }

    /// <summary>
    /// Message describing what changed
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
