using System.Collections.Concurrent;
using Serilog.Core;
using Serilog.Events;

namespace Selravo.Core.Logging.Sinks;

/// <summary>
/// Process-wide Serilog sink that keeps the most recent events in memory and raises
/// <see cref="EventLogged"/> for each one, so the log endpoints, the live log hub and the agent's
/// GetLogs tool can read what the process has logged.
/// </summary>
public sealed class InMemoryPublishingSink : ILogEventSink
{
    /// <summary>The buffer keeps at most this many events; the oldest are dropped first.</summary>
    public const int Capacity = 1000;

    public static InMemoryPublishingSink Instance { get; } = new();

    private readonly ConcurrentQueue<LogEvent> _events = new();

    private InMemoryPublishingSink()
    {
    }

    /// <summary>Buffered events, oldest first.</summary>
    public IReadOnlyCollection<LogEvent> LogggedEvents => _events;

    /// <summary>Raised after each event enters the buffer.</summary>
    public event EventHandler<LogEvent>? EventLogged;

    public void Emit(LogEvent logEvent)
    {
        _events.Enqueue(logEvent);

        // Concurrent writers may each trim; the count check stops over-dequeuing below capacity.
        while (_events.Count > Capacity && _events.TryDequeue(out _))
        {
        }

        EventLogged?.Invoke(this, logEvent);
    }
}
