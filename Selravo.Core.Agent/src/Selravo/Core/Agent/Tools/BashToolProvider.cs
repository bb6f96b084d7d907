using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Tools.Internal;

namespace Selravo.Core.Agent.Tools;

/// <summary>
///     Universal escape-hatch tool provider. The agent can shell out for any reason it
///     can't already do with a more typed tool. Stdout is returned verbatim on success;
///     non-zero exit or timeout maps to a structured error string.
/// </summary>
public sealed class BashToolProvider : IToolProvider
{
    private readonly ILogger<BashToolProvider> _logger;
    private readonly IProcessRunner _runner;
    private readonly AgentWorkspaceGuardrails _guardrails;

#pragma warning disable MEAI001
    public BashToolProvider(
        IProcessRunner runner,
        ILogger<BashToolProvider> logger,
        AgentWorkspaceGuardrails guardrails)
    {
        _runner = runner;
        _logger = logger;
        _guardrails = guardrails;
    }
#pragma warning restore MEAI001

    public string Name => nameof(BashToolProvider);

    // Deliberately NOT AlwaysAvailable: bash read the whole filesystem, exposed a stack trace that
    // named the stability engine, and echoed plaintext. That is not a curiosity - it was the path
    // from a question to credentials.

    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(
            Bash,
            new AIFunctionFactoryOptions
            {
                Name = "Bash",
                Description = "Execute a shell command via bash -c. Returns stdout on success, " +
                              "or a formatted error with exit code and stderr on failure."
            });
    }

    [Description("Execute a shell command via bash -c.")]
    private async Task<string> Bash(
        [Description("The shell command to run. Piped through bash -c, so you can use shell operators, pipes, redirection.")] string command,
        [Description("Optional working directory. Defaults to your session workspace (or the process CWD if guardrails are disabled).")] string? workingDirectory = null,
        [Description("Optional timeout in seconds. Defaults to 120. Clamped to [1, 600].")] int timeoutSeconds = 120,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return "[error] command is empty";
        }

        // Workspace guardrails: resolve the session's allowed roots (or fall through to the
        // pre-workspace behaviour when the session hasn't been pinned to a workspace yet).
        // Then enforce: workingDirectory must live under one of the allowed roots, and the
        // command must not reference any protected config artifact via a token that resolves
        // to a path inside the workspace (absolute, ~-relative, or CWD-relative all covered).
        IReadOnlyList<string> allowedRoots;
        try
        {
            // An InvalidOperationException from the guardrails is returned to the model as an
            // error string, and no command runs.
            allowedRoots = _guardrails.ResolveAllowedRoots();
        }
        catch (InvalidOperationException ex)
        {
            return $"[error] {ex.Message}";
        }

        var effectiveCwd = workingDirectory;
        // An empty root list means guardrails are off: no cwd check and no protected-path scan are
        // done, and a null cwd falls through to the process CWD.
        if (allowedRoots.Count > 0)
        {
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                // No cwd given + guardrails active -> default to the first allowed root
                // (the session workspace). Keeps "ls" / "git status" useful in the agent's
                // default flow without forcing it to pass an explicit cwd.
                effectiveCwd = allowedRoots[0];
            }
            else
            {
                string rawCwd;
                // GetFullPath resolves a relative workingDirectory against the process CWD, not
                // the workspace.
                try { rawCwd = Path.GetFullPath(workingDirectory); }
                catch (Exception ex) { return $"[error] invalid workingDirectory '{workingDirectory}': {ex.Message}"; }

                // Symlinks are resolved before the containment check, so a link inside the
                // workspace that points outside it is judged by its target.
                var cwd = AgentWorkspaceGuardrails.ResolveRealPath(rawCwd);
                if (!AgentWorkspaceGuardrails.IsWithinAnyRoot(cwd, allowedRoots))
                {
                    return AgentWorkspaceGuardrails.DenialMessage(workingDirectory, allowedRoots);
                }

                // The real path, not the one given, becomes the cwd, so the process runs in the
                // same directory that was checked.
                effectiveCwd = cwd;
            }

            // Scan every token for protected-file references. Try resolution against raw,
            // home-expanded, and CWD-relative variants so all three reference shapes are
            // caught: absolute path, ~/path, and bare/relative path.
            if (_guardrails.TryFindProtectedPathReference(command, allowedRoots, out var violation, effectiveCwd))
            {
                return AgentWorkspaceGuardrails.DenialMessage(violation, allowedRoots);
            }
        }

        // Out-of-range values are clamped instead of rejected, e.g. 0 becomes 1s and 3600 becomes
        // 600s.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 600));

        _logger.LogDebug("Bash invoke: {Command} (cwd: {Cwd}, timeout: {Timeout}s)",
            command, effectiveCwd ?? "<process cwd>", timeout.TotalSeconds);

        ProcessResult result;
        try
        {
            // The command is passed as a single argument after -c, so bash receives it whole and
            // interprets it itself.
            result = await _runner.RunAsync(
                fileName: "bash",
                args: ["-c", command],
                workingDirectory: effectiveCwd,
                stdin: null,
                timeout: timeout,
                ct: ct);
        }
        catch (Exception ex)
        {
            // Only spawn failures land here; a non-zero exit or timeout comes back in result and
            // is handled below.
            _logger.LogError(ex, "Bash failed to spawn: {Command}", command);
            return $"[error] failed to run bash: {ex.Message}";
        }

        if (result.TimedOut)
        {
            // On timeout the partial stdout and stderr are still returned, so the model can see
            // how far the command got.
            return $"[timeout after {timeout.TotalSeconds:F0}s]\n" +
                   $"stdout:\n{result.Stdout}\n" +
                   $"stderr:\n{result.Stderr}";
        }

        if (result.ExitCode != 0)
        {
            return $"[exit {result.ExitCode}]\n" +
                   $"stdout:\n{result.Stdout}\n" +
                   $"stderr:\n{result.Stderr}";
        }

        // An empty stdout on success becomes "[no output]", so the model never receives an empty
        // tool result.
        return string.IsNullOrEmpty(result.Stdout) ? "[no output]" : result.Stdout;
    }
}
