using Selravo.Core.Auth;
using Selravo.Historian.Client;

namespace Selravo.Collector;

/// <summary>
/// Everything needed to reach one historian destination: the connection
/// (<paramref name="Client"/>) and the dataset to write into
/// (<paramref name="Dataset"/>). The collector forwards every event to each resolved
/// historian (see <c>ResolvedHistorians</c> on the instance config).
/// </summary>
/// <param name="HostIdentity">
/// Supplies the Historian host handshake (<c>PulseHostIdentity</c>) for this
/// destination. Null when unavailable.
/// </param>
public sealed record ResolvedHistorian(
    ClientConfig Client,
    string Dataset,
    string Id = "",
    string Name = "",
    Func<PulseHostIdentity>? HostIdentity = null);
