using System.Diagnostics;
using System.Text;

namespace Selravo.Core.Agent.Tools.Internal;

/// <summary>
/// The <see cref="IProcessRunner"/> of the agent's tools: no shell, stdin written once and closed,
/// both output streams drained at once into a bounded buffer, the whole process tree killed at the
/// timeout.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    /// <summary>Characters kept per stream; the rest is read and dropped so the child never blocks.</summary>
    public const int MaxCapturedChars = 1024 * 1024;

    public async Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> args,
        string workingDirectory,
        string? stdin,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        if (!string.IsNullOrEmpty(workingDirectory))
            startInfo.WorkingDirectory = workingDirectory;

        // A spawn failure throws here, before anything is drained.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Process '{fileName}' could not be started.");

        var stdout = DrainAsync(process.StandardOutput);
        var stderr = DrainAsync(process.StandardError);

        if (stdin is not null)
            await process.StandardInput.WriteAsync(stdin);
        process.StandardInput.Close();

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            ct.ThrowIfCancellationRequested();
            timedOut = true;
        }

        return new ProcessResult(timedOut ? null : process.ExitCode, await stdout, await stderr, timedOut);
    }

    private static async Task<string> DrainAsync(StreamReader reader)
    {
        var captured = new StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer)) > 0)
        {
            var keep = Math.Min(read, MaxCapturedChars - captured.Length);
            if (keep > 0)
                captured.Append(buffer, 0, keep);
        }

        return captured.ToString();
    }
}
