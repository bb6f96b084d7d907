using Selravo.Pulse.Application.Certificates;

namespace Selravo.Pulse.App;

/// <summary>
/// View model for the certificates page full load.
/// </summary>
public sealed record CertificatesViewModel(
    PulseCertificateInfo Leaf,
    PulseCertificateInfo RootCa,
    bool IsAutoManageEnabled);
