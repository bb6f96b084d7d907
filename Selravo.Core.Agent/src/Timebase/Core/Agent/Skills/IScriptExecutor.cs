namespace Selravo.Core.Agent.Skills;

/// <summary>
/// Is the choke point every in-core gated external-process path composes over rather than owning a runner.
/// Per the BI-30 resolution (domain 30 §6 D1), a single-step path's only need from it is the timeout/kill;
/// all gating rides the caller's own argv or text machinery, so the runner takes an argument array and
/// text and answers with an exit code and captured text — never a gate callback, an interpreter, or a
/// dialect.
/// </summary>
public interface IScriptExecutor
{
    /// <summary>
    /// Runs an explicit argument array with no shell at any point, closes stdin, concurrently drains
    /// stdout and stderr to bounded pipes, enforces the timeout, and kills the whole process tree at it.
    /// Streams beyond their cap are drained and discarded (never buffered, never blocking the child);
    /// truncated indicates whether any stream exceeded its cap.
    /// </summary>
    /// <param name="scriptPath">The script's absolute path — run as an argument (never a command line), with
    /// the working directory its parent.</param>
    /// <param name="args">The argument array. Callers fronting a real interpreter pass it as one explicit
    /// element, never combined with any input — the BI-30 normative behavior (exercised only at the lowest
    /// tier, preserving the forbidden "explicit arguments" property).</param>
    /// <param name="stdin">Text written to the child's stdin once, before stdin is closed, if non-null; the
    /// bound value's EXACT JSON text when it is 8e.5's runtime extraction.</param>
    /// <param name="timeoutSeconds">Clamped to the runner's bounds.</param>
    Task<ScriptResult> ExecuteAsync(
        string scriptPath,
        string[] args,
        string? stdin = null,
        int timeoutSeconds = 60,
        CancellationToken ct = default);
}
