namespace Selravo.Core.Agent.Tools.Internal;

/// <summary>The outcome of one <see cref="IProcessRunner"/> run: an exit, or a timeout.</summary>
/// <param name="ExitCode">The exit code; <see langword="null"/> when the run timed out.</param>
/// <param name="Stdout">Captured standard output (what was read before the kill on a timeout).</param>
/// <param name="Stderr">Captured standard error (likewise).</param>
/// <param name="TimedOut">The timeout fired and the process tree was killed.</param>
public sealed record ProcessResult(int? ExitCode, string Stdout, string Stderr, bool TimedOut);
