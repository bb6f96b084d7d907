namespace Selravo.Core.Agent.Skills;

/// <summary>The outcome of one <see cref="IScriptExecutor"/> run.</summary>
/// <param name="Success">The script exited with code 0 before the timeout.</param>
/// <param name="ExitCode">The process exit code.</param>
/// <param name="Stdout">Captured standard output.</param>
/// <param name="Stderr">Captured standard error.</param>
public sealed record ScriptResult(bool Success, int ExitCode, string Stdout, string Stderr);
