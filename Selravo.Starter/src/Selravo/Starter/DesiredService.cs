using System.Text.Json.Nodes;
using Selravo.Starter.Startup;

namespace Selravo.Starter;

/// <summary>
/// One service instance the Starter should supervise, as projected from services.config.
/// </summary>
public sealed record DesiredService(
    string Id,
    string StackId,
    string StackName,
    string Type,
    string Name,
    bool Enabled,
    JsonNode Config,
    IReadOnlyList<DependencyEdge> DependsOn);
