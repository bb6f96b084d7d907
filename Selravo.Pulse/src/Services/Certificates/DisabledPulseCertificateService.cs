namespace Selravo.Pulse.Services.Certificates;

using Selravo.Pulse.Application.Certificates;

/// <summary>
/// Stand-in <see cref="IPulseCertificateService"/> registered when Pulse
/// certificate auto-management is turned off (Cert:Enabled = false), e.g. when an
/// external certificate manager — the standalone Selravo.CertManager UI —
/// governs the server certificate instead. Read paths report no certificate, so
/// callers keep their existing fallback behaviour; change-mutating paths throw.
/// </summary>
internal sealed class DisabledPulseCertificateService : IPulseCertificateService
{
    private const string Message =
        "Certificate auto-management is disabled (Cert:Enabled = false).";

#pragma warning disable CS0067 // Event is never fired — nothing ever changes.
    /// <summary>
    /// Declared only to satisfy the interface; with no certificate to change, no handler is ever
    /// invoked.
    /// </summary>
    public event EventHandler<CertificateChangedEventArgs>? CertificateChanged;
#pragma warning restore CS0067

    /// <summary>
    /// Null tells callers there is no managed certificate so they use their own fallback rather
    /// than failing.
    /// </summary>
    public PulseCertificateInfo? GetCurrentCertificate() => null;

    /// <summary>
    /// False reports that nothing was reloaded; this never throws, so periodic checks can keep
    /// calling it.
    /// </summary>
    public bool DetectAndReloadCertificate() => false;

    /// <summary>
    /// Generate, export and replace all throw, since acting on them would imply a managed
    /// certificate exists.
    /// </summary>
    public Task<PulseCertificateInfo> GenerateCertificateAsync(
        GenerateCertificateRequest request)
        => throw new InvalidOperationException(Message);

    public Task<byte[]> ExportCertificateAsync(string format)
        => throw new InvalidOperationException(Message);

    public Task<PulseCertificateInfo> ReplaceCertificateAsync(
        byte[] certificateData, string? password = null)
        => throw new InvalidOperationException(Message);

    /// <summary>
    /// Nothing is held, so disposal does nothing.
    /// </summary>
    public void Dispose()
    {
    }
}
