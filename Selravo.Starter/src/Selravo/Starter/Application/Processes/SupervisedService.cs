using System.Text.Json.Nodes;
using Selravo.Starter.Enums;

namespace Selravo.Starter.Application.Processes;

/// <summary>
/// The supervisor's in-memory state of one service instance: what it is, where its executable
/// lives, how it is configured and its running process.
/// </summary>
public sealed class SupervisedService
{
    /// <summary>The instance id (<c>svc_…</c>).</summary>
    public string Key { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public ProcessStackNode? Parent { get; set; }

    public bool Active { get; set; }

    public Status Status { get; set; } = Status.Stopped;

    public IServiceConfig? Config { get; set; }

    public JsonNode? RawConfig { get; set; }

    /// <summary>The listener the service is reached at, e.g. <c>http://localhost:4511</c>.</summary>
    public string? Route { get; set; }

    public string Path { get; set; } = string.Empty;

    public IReadOnlyList<string> Arguments { get; set; } = [];

    public ProcessInfo? Process { get; set; }

    public DateTime? StartTime => Process?.StartTime;
}
