using System.Runtime.InteropServices;
using MessagePack;

namespace Selravo.Core.Licensing;

/// <summary>
/// Canonical snapshot of an instance's freeform self-description and a capture of its host runtime and publisher identity.
/// Leaf type - no service, config, or licensing references. Safe to embed anywhere that needs to describe itself.
/// </summary>
[MessagePackObject]
public sealed record InstanceDetailsDto
{
    /// <summary>
    /// Operator-chosen human-readable name. Required.
    /// </summary>
    [Key(0)]
    public required string Name { get; init; }

    /// <summary>
    /// Operator-entered summary. May be <c>null</c>.
    /// </summary>
    [Key(1)]
    public string? Description { get; init; }

    /// <summary>
    /// The component name supplied by the host instance, carried per-snapshot for optimistic creation when the server does not own the creation lifecycle.
    /// </summary>
    [Key(2)]
    public required string Component { get; init; }

    /// <summary>
    /// The serial number of the instance.
    /// </summary>
    [Key(3)]
    public required string Serial { get; init; }

    /// <summary>The version of the product running on this host.</summary>
    [Key(4)]
    public required string Version { get; init; }

    /// <summary>
    /// Runtime facts captured once at process start and cached. Not operator-editable.
    /// Defaults to the current process's captured runtime.
    /// </summary>
    [Key(5)]
    public InstanceRuntimeDto Runtime { get; init; } = InstanceRuntimeDto.Current;
}

/// <summary>Runtime facts about the host process; captured once, cached for the process lifetime.</summary>
[MessagePackObject]
public sealed record InstanceRuntimeDto
{
    /// <summary>Host machine name, via <c>Environment.MachineName</c>.</summary>
    [Key(0)]
    public required string MachineName { get; init; }

    /// <summary>This OS process's PID, via <c>Environment.ProcessId</c>.</summary>
    [Key(1)]
    public required int ProcessId { get; init; }

    /// <summary>UTC instant the process started.</summary>
    [Key(2)]
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>.NET runtime version running this process.</summary>
    [Key(3)]
    public required string DotnetVersion { get; init; }

    /// <summary>OS description, via <c>RuntimeInformation.OSDescription</c>.</summary>
    [Key(4)]
    public required string OsDescription { get; init; }

    /// <summary>OS architecture, via <c>RuntimeInformation.OSArchitecture.ToString()</c>.</summary>
    [Key(5)]
    public required string OsArchitecture { get; init; }

    /// <summary>.NET process architecture, via <c>RuntimeInformation.ProcessArchitecture.ToString()</c>.</summary>
    [Key(6)]
    public required string ProcessArchitecture { get; init; }

    /// <summary>
    /// Captures host facts for the running process. It is called only through the Lazy below, so
    /// any exception it throws surfaces on the first read of Current.
    /// </summary>
    private static InstanceRuntimeDto Capture()
    {
        // The Process handle is disposed on return; only the values copied out of it are kept.
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // StartTime is local time. Converting it to UTC before pairing it with a zero offset keeps
        // the offset correct; for example, 14:00 local at UTC+2 becomes 12:00+00:00.
        return new InstanceRuntimeDto
        {
            MachineName = Environment.MachineName,
            ProcessId = Environment.ProcessId,
            StartedAt = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero),
            DotnetVersion = RuntimeInformation.FrameworkDescription,
            OsDescription = RuntimeInformation.OSDescription,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
        };
    }

    /// <summary>
    /// Lazy defaults to thread-safe execution, so concurrent first reads of Current run Capture
    /// once and share one instance for the process lifetime. Every InstanceDetailsDto built without
    /// an explicit Runtime therefore carries the same snapshot.
    /// </summary>
    private static readonly Lazy<InstanceRuntimeDto> Captured = new(Capture);

    /// <summary>
    /// The current process's captured runtime (lazily captured once, cached for the process lifetime).
    /// </summary>
    public static InstanceRuntimeDto Current => Captured.Value;
}
