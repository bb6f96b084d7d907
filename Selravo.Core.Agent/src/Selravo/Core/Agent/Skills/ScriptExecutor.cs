using System.Diagnostics;

namespace Selravo.Core.Agent.Skills;

/// <summary>
/// The <see cref="IScriptExecutor"/> that runs a skill's bundled script: the script itself is the
/// program (no shell), run in its own directory with the caller's arguments, stdin written once and
/// closed, and the whole process tree killed at the timeout.
/// </summary>
public sealed class ScriptExecutor : IScriptExecutor
{
    /// <summary>Timeout bounds in seconds, the same as the tools' process runner.</summary>
    public const int MinTimeoutSeconds = 1;
    public const int MaxTimeoutSeconds = 600;

    public async Task<ScriptResult> ExecuteAsync(
        string scriptPath,
        string[] args,
        string? stdin = null,
        int timeoutSeconds = 60,
        CancellationToken ct = default)
    {
        var startInfo = new ProcessStartInfo(scriptPath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? string.Empty,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        // A spawn failure throws here, before anything is drained.
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Script '{scriptPath}' could not be started.");

        using (process)
        {
            var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);

            if (stdin is not null)
                await process.StandardInput.WriteAsync(stdin);
            process.StandardInput.Close();

            var timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, MinTimeoutSeconds, MaxTimeoutSeconds));
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(deadline.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
                ct.ThrowIfCancellationRequested();
                return new ScriptResult(false, process.ExitCode, await stdout,
                    $"Script timed out after {timeout.TotalSeconds:F0}s and was killed.\n{await stderr}");
            }

            return new ScriptResult(process.ExitCode == 0, process.ExitCode, await stdout, await stderr);
        }
    }
}
