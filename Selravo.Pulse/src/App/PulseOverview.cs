
namespace Selravo.Pulse.App;

/// <summary>
/// The Pulse Status surface, composed: one immutable snapshot per poll, handed to the page as a
/// unit so the tiles can never disagree with one another.
/// </summary>
public sealed record PulseOverview(
    OnboardingPanel Onboarding,
    IdentityPanel Identity,
    GagePanel Gage,
    InstancesPanel Instances,
    CertificatesPanel Certificates,
    MessagesOverview Messages,
    PortalPanel Portal);
