using CliWrap;
using Microsoft.Extensions.Logging;
using Selravo.Starter.Services;

namespace Selravo.Starter.Application.Processes;

/// <summary>
/// One supervised child process, run through CliWrap. The child gets <c>SELRAVO_PARENT=Starter</c>;
/// its stdout and stderr go to the <see cref="ServiceLogSink"/>. A stop first writes a line to the
/// child's stdin (the graceful-stop signal Starter children listen for); a child still running after
/// <see cref="StdinStopTimeout"/> is interrupted (Ctrl+C / SIGINT), and killed if it has not exited
/// within <see cref="GracefulStopTimeout"/>.
/// </summary>
public sealed class ProcessInfo
{
    public const string ParentEnvVar = "SELRAVO_PARENT";
    public const string ParentValue = "Starter";
    public static readonly TimeSpan StdinStopTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(15);

    private readonly ILogger _logger;
    private readonly string _path;
    private readonly string _name;
    private readonly string _key;
    private readonly string _stackId;
    private readonly string _stackName;
    private readonly ServiceLogSink _logSink;
    private readonly object _lock = new();

    private Task? _run;
    private TaskCompletionSource? _stopSignal;
    private CancellationTokenSource? _kill;
    private CancellationTokenSource? _interrupt;
    private IReadOnlyList<string> _arguments = [];

    public ProcessInfo(ILogger logger, string path, string name, string key, string stackId, string stackName, ServiceLogSink logSink)
    {
        _logger = logger;
        _path = path;
        _name = name;
        _key = key;
        _stackId = stackId;
        _stackName = stackName;
        _logSink = logSink;
    }

    /// <summary>Raised once per run when the child has exited.</summary>
    public event EventHandler<CommandResult>? Exited;

    /// <summary>The arguments carry a config hand-off file, removed once the child has exited.</summary>
    public bool UseWholeConfigTransport { get; set; }

    public bool IsRunning
    {
        get { lock (_lock) return _run is { IsCompleted: false }; }
    }

    public int? ProcessId { get; private set; }

    /// <summary>Local start time of the current (or last) run.</summary>
    public DateTime? StartTime { get; private set; }

    public Task StartAsync(IReadOnlyList<string> arguments)
    {
        lock (_lock)
        {
            if (_run is { IsCompleted: false })
                return Task.CompletedTask;

            _arguments = arguments;
            var stopSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var kill = new CancellationTokenSource();
            var interrupt = new CancellationTokenSource();

            // A .dll (no apphost beside it) runs through the dotnet host.
            var runsThroughHost = _path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            var command = Cli.Wrap(runsThroughHost ? "dotnet" : _path)
                .WithArguments(runsThroughHost ? [_path, .. arguments] : arguments)
                .WithWorkingDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)) ?? Directory.GetCurrentDirectory())
                .WithEnvironmentVariables(env => env.Set(ParentEnvVar, ParentValue))
                .WithStandardInputPipe(PipeSource.Create(async (stdin, ct) =>
                {
                    // Stdin stays open until a stop is requested; the stop line (or the close after
                    // it) tells the child to shut down.
                    await stopSignal.Task.WaitAsync(ct);
                    await stdin.WriteAsync("\n"u8.ToArray(), ct);
                    await stdin.FlushAsync(ct);
                }))
                .WithStandardOutputPipe(PipeTarget.ToDelegate(line => _logSink.Write(_key, _name, _stackId, _stackName, line, false)))
                .WithStandardErrorPipe(PipeTarget.ToDelegate(line => _logSink.Write(_key, _name, _stackId, _stackName, line, true)))
                .WithValidation(CommandResultValidation.None);

            var started = DateTimeOffset.Now;
            // Throws here when the executable cannot be spawned; the caller counts that as a failed start.
            var task = command.ExecuteAsync(kill.Token, interrupt.Token);
            ProcessId = task.ProcessId;
            StartTime = started.LocalDateTime;
            _stopSignal = stopSignal;
            _kill = kill;
            _interrupt = interrupt;
            _run = WatchAsync(task, started, kill, interrupt);
        }

        _logger.LogInformation("Started {Process} (id {Key}) as pid {Pid}: {Path}", _name, _key, ProcessId, _path);
        return Task.CompletedTask;
    }

    private async Task WatchAsync(CommandTask<CommandResult> task, DateTimeOffset started, CancellationTokenSource kill, CancellationTokenSource interrupt)
    {
        CommandResult result;
        try
        {
            result = await task;
        }
        catch (OperationCanceledException)
        {
            // Interrupted or killed after the stdin stop timed out.
            result = new CommandResult(-1, started, DateTimeOffset.Now);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Process} (id {Key}) ended with an error", _name, _key);
            result = new CommandResult(-1, started, DateTimeOffset.Now);
        }
        finally
        {
            kill.Dispose();
            interrupt.Dispose();
        }

        _logSink.Flush(_key);
        if (UseWholeConfigTransport)
            ConfigFileHandoff.Release(_arguments);

        // Raised off the watcher so a handler that inspects IsRunning sees the run as completed.
        _ = Task.Run(() => Exited?.Invoke(this, result));
    }

    /// <summary>Asks the child to stop (stdin line), then interrupts and at last kills it.</summary>
    public async Task StopAsync()
    {
        Task? run;
        TaskCompletionSource? stopSignal;
        CancellationTokenSource? kill;
        CancellationTokenSource? interrupt;
        lock (_lock)
        {
            run = _run;
            stopSignal = _stopSignal;
            kill = _kill;
            interrupt = _interrupt;
        }

        if (run is null || run.IsCompleted)
            return;

        stopSignal?.TrySetResult();
        if (await Task.WhenAny(run, Task.Delay(StdinStopTimeout)) != run)
        {
            try { interrupt?.Cancel(); } catch (ObjectDisposedException) { }
        }
        if (await Task.WhenAny(run, Task.Delay(GracefulStopTimeout - StdinStopTimeout)) != run)
        {
            _logger.LogWarning("{Process} (id {Key}) did not stop within {Timeout}; killing it", _name, _key, GracefulStopTimeout);
            try { kill?.Cancel(); } catch (ObjectDisposedException) { }
            await run;
        }
    }
}
