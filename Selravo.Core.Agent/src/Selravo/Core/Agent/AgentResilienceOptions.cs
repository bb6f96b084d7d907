namespace Selravo.Core.Agent;

/// <summary>
/// The Agent-host resilience knobs, bound from the host's <c>Agent:Resilience</c> config section.
/// Independent watchdogs:
/// <list type="bullet">
///   <item><description><see cref="HeartbeatIntervalSeconds"/>: SSE keepalive on the chat completions endpoint.</description></item>
///   <item><description><see cref="ToolCallTimeoutSeconds"/>: per tool invocation.</description></item>
///   <item><description><see cref="RunIdleWatchdogIntervalSeconds"/>: per run; aborts the run on stall.</description></item>
///   <item><description><see cref="McpReconnectBackoffSeconds"/>: per stuck MCP client reconnect backoff.</description></item>
///   <item><description><see cref="ToolResultMaxChars"/>: bounds tool_result payload size.</description></item>
/// </list>
/// Disabled state crosses through the <c>ResolveInterval</c> projection: <c>0</c> means
/// the watchdog is off, and any value outside <c>[1 ms, 24 h]</c> also resolves to disabled.
/// </summary>
public sealed class AgentResilienceOptions
{
    /// <summary>Lower bound on a positive interval (one millisecond), in seconds.</summary>
    public const double MinIntervalSeconds = 0.001; // 1 ms

    /// <summary>
    /// Upper bound on a positive interval (24 hours), in seconds; above this
    /// <see cref="Validate"/> rejects the value.
    /// </summary>
    public const double MaxIntervalSeconds = 86_400.0; // 24 h

    /// <summary>
    /// The sentinel that disables a watchdog: <c>ResolveInterval</c> returns
    /// <c>null</c> for <c>0</c>.
    /// </summary>
    public const double Disabled = 0.0;

    /// <summary>
    /// Kept well below the run idle cap so keepalives keep flowing during long runs.
    /// </summary>
    public const double DefaultHeartbeatIntervalSeconds = 15.0;

    public const double DefaultToolCallTimeoutSeconds = 60.0;

    public const double DefaultRunIdleWatchdogIntervalSeconds = 300.0;

    public const double DefaultMcpReconnectBackoffSeconds = 5.0;

    /// <summary>
    /// Counted in characters, not bytes.
    /// </summary>
    public const int DefaultToolResultMaxChars = 40_000;

    /// <summary>15-second default.</summary>
    public double HeartbeatIntervalSeconds { get; set; } = DefaultHeartbeatIntervalSeconds;

    /// <summary>
    /// 60-second default. A per-server override passed to <see cref="ResolveToolCallTimeout"/>
    /// takes precedence.
    /// </summary>
    public double ToolCallTimeoutSeconds { get; set; } = DefaultToolCallTimeoutSeconds;

    /// <summary>
    /// 300-second default; larger than the per-tool timeout so a healthy chain of tool calls
    /// does not trip the idle cap.
    /// </summary>
    public double RunIdleWatchdogIntervalSeconds { get; set; } = DefaultRunIdleWatchdogIntervalSeconds;

    /// <summary>5-second default for the per-MCP-client reconnect backoff.</summary>
    public double McpReconnectBackoffSeconds { get; set; } = DefaultMcpReconnectBackoffSeconds;

    /// <summary>
    /// 40,000-character default for a tool_result. <c>0</c> disables the bound.
    /// </summary>
    public int ToolResultMaxChars { get; set; } = DefaultToolResultMaxChars;

    /// <summary>
    /// Per-tool timeout, or <c>null</c> when the watchdog is disabled (knob <c>0</c>). Negative
    /// or out-of-range values also resolve to <c>null</c>.
    /// </summary>
    public TimeSpan? ToolCallTimeout => ResolveInterval(ToolCallTimeoutSeconds);

    /// <summary>
    /// Resolves the per-tool timeout for one MCP server: the per-server override
    /// wins when present, otherwise the global
    /// <see cref="ToolCallTimeoutSeconds"/> applies. <c>null</c> still means "no watchdog
    /// armed"; an override of <c>0</c> disables the watchdog for that server.
    /// </summary>
    public TimeSpan? ResolveToolCallTimeout(double? perServerOverrideSeconds)
        => perServerOverrideSeconds is { } sec
            ? ResolveInterval(sec)
            : ToolCallTimeout;

    /// <summary>
    /// Heartbeat interval, or <c>null</c> when disabled (knob <c>0</c> or invalid out of range).
    /// </summary>
    public TimeSpan? HeartbeatInterval => ResolveInterval(HeartbeatIntervalSeconds);

    /// <summary>
    /// Run idle cap, or <c>null</c> when disabled (knob <c>0</c> or invalid out of range).
    /// </summary>
    public TimeSpan? RunIdleWatchdogInterval => ResolveInterval(RunIdleWatchdogIntervalSeconds);

    /// <summary>
    /// MCP reconnect backoff. Always a positive interval; a knob of <c>0</c> resolves to the
    /// <see cref="MinIntervalSeconds"/> minimum (1 ms).
    /// </summary>
    public TimeSpan McpReconnectBackoffInterval
        => ResolveInterval(McpReconnectBackoffSeconds) ?? TimeSpan.FromSeconds(MinIntervalSeconds);

    /// <summary>
    /// <c>null</c> when <see cref="ToolResultMaxChars"/> is non-positive; otherwise the
    /// positive cap value.
    /// </summary>
    public int? ToolResultMaxCharsOrNull => ToolResultMaxChars > 0 ? ToolResultMaxChars : (int?)null;

    /// <summary>
    /// Host-boundary validator: confirms the bound Resilience section passes the documented
    /// ranges, rejecting a stray negative or NaN.
    /// </summary>
    public void Validate()
    {
        // Checked first because it is an int with its own rule: zero disables the cap and any
        // positive value is a limit.
        if (ToolResultMaxChars < 0)
            throw new ArgumentOutOfRangeException(nameof(ToolResultMaxChars), ToolResultMaxChars,
                "ToolResultMaxChars in the host's Resilience section must be 0 (disabled) or a positive character count.");
        ValidateInterval(HeartbeatIntervalSeconds, nameof(HeartbeatIntervalSeconds));
        ValidateInterval(ToolCallTimeoutSeconds, nameof(ToolCallTimeoutSeconds));
        ValidateInterval(RunIdleWatchdogIntervalSeconds, nameof(RunIdleWatchdogIntervalSeconds));
        ValidateInterval(McpReconnectBackoffSeconds, nameof(McpReconnectBackoffSeconds));
    }

    /// <summary>
    /// Zero and invalid values both map to null, so a caller cannot tell a disabled watchdog from a
    /// bad value; Validate is what tells them apart at boot.
    /// </summary>
    private static TimeSpan? ResolveInterval(double seconds)
        => !IsValidInterval(seconds) || seconds == Disabled
            ? null
            : TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// Zero is checked first because it lies below MinIntervalSeconds and would otherwise fail the
    /// range test. NaN fails every comparison, so it is invalid.
    /// </summary>
    private static bool IsValidInterval(double seconds)
        => seconds == Disabled
           || (double.IsFinite(seconds) && seconds >= MinIntervalSeconds && seconds <= MaxIntervalSeconds);

    /// <summary>
    /// The shared interval rule used for all four timing knobs; the message shows the allowed
    /// range, for example [0.001, 86400].
    /// </summary>
    private static void ValidateInterval(double seconds, string knobName)
    {
        if (!IsValidInterval(seconds))
            throw new ArgumentOutOfRangeException(knobName, seconds,
                $"Agent:Resilience:{knobName} must be {Disabled} (disabled) or a finite " +
                $"value in [{MinIntervalSeconds}, {MaxIntervalSeconds}] seconds.");
    }
}
