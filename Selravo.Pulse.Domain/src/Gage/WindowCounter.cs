namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// <c>readonly</c> struct of window start and accumulated amount. The "can a request proceed"
/// calculation folds a candidate amount into this, rolling the window if it has elapsed,
/// and reports over/under before anything is sent upstream.
/// </summary>
public readonly record struct WindowCounter( DateTime WindowStart, double Accumulated )
{
    /// <summary>
    /// The default struct has WindowStart equal to default(DateTime), so IsStarted is false until
    /// the first Add.
    /// </summary>
    public static WindowCounter Empty => default; // WindowStart = default(DateTime), Accumulated = 0.

    /// <summary>True once a window has been opened.</summary>
    public bool IsStarted => WindowStart != default;

    /// <summary>Folds <paramref name="amount"/> into this counter, rolling the window if it has elapsed.</summary>
    public WindowCounter Add( double amount, TimeSpan window, DateTime now )
    {
        // A never-used counter (WindowStart = default) opens a window at `now` — otherwise `now - WindowStart`
        // would be an ever-growing elapsed time that always exceeds `window`, so the counter never accumulates.
        if (!IsStarted || now - WindowStart >= window)
            return new( now, amount ); // Window elapsed — this request starts a fresh one.

        // Nothing caps or checks the amount, so negative amounts lower the total within the same
        // window.
        return this with { Accumulated = Accumulated + amount };
    }
}
