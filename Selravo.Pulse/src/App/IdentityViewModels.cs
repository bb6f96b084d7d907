using Selravo.Pulse.Domain;

namespace Selravo.Pulse.App;

/// <summary>
/// Projection of a refused component for list / alert rendering. The view
/// only needs the handful of fields we publish here.
/// </summary>
public sealed record RefusedComponent(
    string Serial,
    int InstanceType,
    string? Label,
    DateTime Since);

/// <summary>
/// Refusal summary — the reason and since when it applies. Drives the
/// refusal alert at the top of the page.
/// </summary>
public sealed record IdentityRefusalSummary(
    string Reason,
    DateTime Since);
