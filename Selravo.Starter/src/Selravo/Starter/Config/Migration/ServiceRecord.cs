using Selravo.Starter.Startup;

namespace Selravo.Starter.Config.Migration;

/// <summary>
/// One service instance of services.config, without its config payload.
/// </summary>
public sealed record ServiceRecord(
    string Id,
    string Name,
    string Type,
    string Stack,
    bool Enabled,
    IReadOnlyList<DependencyEdge> DependsOn);
