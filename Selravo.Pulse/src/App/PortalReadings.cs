using Selravo.Portal.Client;

namespace Selravo.Pulse.App;

/// <summary>
/// What the Overview reads off the portal connector, captured at composition
/// time. A record rather than the live connector, so the mapper stays a pure
/// function.
/// </summary>
public sealed record PortalReadings(
    bool Connected,
    DateTime? LastSyncAt,
    int InstanceCount,
    IReadOnlyList<DateTime?> LicenseExpiries,
    PortalIdentityRefusal? IdentityRefusal = null,
    IReadOnlyList<RefusedComponentReading>? RefusedComponents = null);
