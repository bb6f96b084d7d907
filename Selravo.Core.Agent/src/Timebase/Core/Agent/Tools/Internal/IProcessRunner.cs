namespace Selravo.Core.Agent.Tools.Internal;

/// <summary>
/// The tool seam's OWN choke point — the callable-seam tools' analog of
/// <see cref="Selravo.Core.Agent.Skills.IScriptExecutor"/> (8e.4
/// T-198). Deliberately extension-point-free and NOT the script runner, reused, or shared with the
/// frontmatter feature: the seam's sanitized inheritance and its gate-before-spawn posture differ
/// structurally from the runner's full-inherit discovery-script path, and promoting a shared runner would
/// spread the hardest-to-review part of the milestone across both consumers. The two runners share NO
/// structure — not one pipeline, not one base type, not one options bag; only the timeout-clamp constants,
/// which are a bounds statement, are mirrored.
/// <para>
/// This is PROCESS mechanics only. The runner has no dependency on the guard primitives: no compiled form,
/// no compile hooks, no stamp, no verdict record, no resolver-supplied scalars, no metadata overlay. The
/// timeout and byte caps are function arguments supplied by the SEAM (the spawn context), so re-reading the
/// extension's metadata cannot shift a running execution's deadline.
/// </para>
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs an explicit argument array with no shell at any point: closes stdin, concurrently drains stdout
    /// and stderr to bounded pipes (draining both only AFTER the spawn acceptance attempt resolved), enforces
    /// the timeout, and kills the whole process tree at it. Returns EXACTLY ONE of the three
    /// <see cref="ProcessOutcome"/> shapes — a spawn refusal, an exit, or a timeout (BI-06) — with captured
    /// output nulled on the first two. The caller owns every normalization: this class never claims 143 as a
    /// media-type key or invents a sentinel exit code for a shape that carries none.
    /// </summary>
    Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> args,
        string workingDirectory,
        string? stdin,
        TimeSpan timeout,
        CancellationToken ct);
}
