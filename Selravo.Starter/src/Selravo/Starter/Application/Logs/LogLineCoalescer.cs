using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Starter.Application.Logs;

/// <summary>
/// Groups multi-line log output from a single service into one log event.
/// A new timestamped line means a new entry; continuation lines (no timestamp prefix)
/// are appended to the current entry; the entry is flushed after <c>_flushIdleMs</c> of silence.
/// </summary>
internal sealed class LogLineCoalescer
{
    private readonly Action<ParsedServiceLine> _emit;
    private readonly int _flushIdleMs;

    private readonly object _lock = new();
    private ParsedServiceLine? _inflight;
    private CancellationTokenSource? _flushCts;

    public LogLineCoalescer(Action<ParsedServiceLine> emit, int flushIdleMs = 250)
    {
        _emit = emit ?? throw new ArgumentNullException(nameof(emit));
        _flushIdleMs = flushIdleMs;
    }

    /// <summary>
    /// A parsed line closes the previous entry and starts a new one; an unparsed line extends the
    /// open entry or starts one if none is open.
    /// </summary>
    public void Accept(ParsedServiceLine entry, bool wasParsed)
    {
        ParsedServiceLine? toEmit = null;

        lock (_lock)
        {
            if (wasParsed)
            {
                toEmit = _inflight;
                _inflight = entry;
            }
            else
            {
                if (_inflight is null)
                {
                    _inflight = entry; // no inflight — start a fresh entry
                }
                else
                {
                    // Continuation line (not timestamp-prefixed) — append to inflight message
                    _inflight = _inflight with { Message = _inflight.Message + '\n' + entry.Message };
                }
            }

            // Every accepted line restarts the idle timer, so an entry is held until no line
            // arrives for the idle period.
            ScheduleIdleFlushLocked();
        }

        // The callback runs outside the lock so a slow or re-entrant emitter cannot block or
        // deadlock further accepts.
        if (toEmit is not null)
            _emit(toEmit);
    }

    /// <summary>
    /// Emits any open entry at once and cancels the pending idle flush; with nothing open, nothing
    /// is emitted.
    /// </summary>
    public void Flush()
    {
        ParsedServiceLine? toEmit;
        lock (_lock)
        {
            toEmit = _inflight;
            _inflight = null;
            _flushCts?.Cancel();
            _flushCts?.Dispose();
            _flushCts = null;
        }

        if (toEmit is not null)
            _emit(toEmit);
    }

    private void ScheduleIdleFlushLocked()
    {
        _flushCts?.Cancel();
        _flushCts?.Dispose();

        var cts = new CancellationTokenSource();
        _flushCts = cts;

        // Runs on the default scheduler so the continuation never inherits the caller's context.
        _ = Task.Delay(_flushIdleMs, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled)
                return;

            ParsedServiceLine? toEmit;
            lock (_lock)
            {
                // Compares by reference: a timer cancelled too late to see IsCanceled must still
                // not flush an entry owned by a newer timer.
                if (_flushCts != cts)
                    return; // a newer accept superseded this flush
                toEmit = _inflight;
                _inflight = null;
                _flushCts.Dispose();
                _flushCts = null;
            }

            if (toEmit is not null)
                _emit(toEmit);
        }, TaskScheduler.Default);
    }
}
