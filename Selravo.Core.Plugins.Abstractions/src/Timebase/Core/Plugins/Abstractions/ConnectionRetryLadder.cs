namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Sequences a connection's retries: a quick, jittered ladder while the failure is transient,
/// a patient, capped cadence once a refusal has been confirmed.
/// </summary>
/// <remarks>
/// <para>
/// A transient failure — the attempt itself could not complete — follows the
/// <see cref="Transient"/> ladder, or the settings-driven variant of it.
/// </para>
/// <para>
/// A confirmed refusal — a definitive answer the host gave — follows <see cref="Refused"/>, never
/// waiting less than <see cref="RefusedFloor"/>.
/// </para>
/// <para>
/// Each kind of failure resets the other's count, and <see cref="Reset"/> clears both, so either
/// incident gets its ladder from the start.
/// </para>
/// </remarks>
public sealed class ConnectionRetryLadder
{
    /// <summary>A transient connection's schedule — one second doubling to a one-minute cap, jittered.</summary>
    public static readonly PluginRetryPolicy Transient = new(
        TimeSpan.FromSeconds(1),
        TimeSpan.FromMinutes(1),
        0,
        0.2);

    /// <summary>
    /// A refused host's patient schedule: thirty seconds doubling to a five-minute cap, jittered,
    /// unbounded.
    /// </summary>
    public static readonly PluginRetryPolicy Refused = new(
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(5),
        0,
        0.2);

    /// <summary>
    /// The patient schedule's lower bound: no wait after a refusal is shorter than this.
    /// </summary>
    public static readonly TimeSpan RefusedFloor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only the transient schedule can be configured; refusals always use the shared Refused
    /// policy.
    /// </summary>
    private readonly PluginRetryPolicy _transientPolicy;
    private int _transient;
    private int _refused;

    public ConnectionRetryLadder() : this(null)
    {
    }

    /// <summary>
    /// The settings-driven transient policy: a positive base that differs from the standard one
    /// replaces it, with the cap raised to that base when the base is larger — an operator-chosen
    /// base is never silently dropped to a smaller cap. Refusals keep their own cadence
    /// (<see cref="Refused"/>).
    /// </summary>
    public ConnectionRetryLadder(TimeSpan? transientBase)
    {
        PluginRetryPolicy policy;
        // A null, zero, negative, or standard base keeps Transient. A base of 90 s yields base 90
        // s and cap 90 s; a base of 10 s keeps the one-minute cap.
        if (transientBase is { } configured && configured > TimeSpan.Zero && configured != Transient.BaseDelay)
        {
            policy = Transient with
            {
                BaseDelay = configured,
                MaxDelay = configured > Transient.MaxDelay ? configured : Transient.MaxDelay,
            };
        }
        else
        {
            policy = Transient;
        }

        _transientPolicy = policy;
    }

    /// <summary>Consecutive transient failures since the last refusal or reset.</summary>
    public int TransientFailures => _transient;

    /// <summary>Consecutive refusals since the last transient failure or reset.</summary>
    public int Refusals => _refused;

    /// <summary>The wait after another dial concluded: <paramref name="definitive"/> when the host
    /// confirmed what it will not do (a refused status), transient when the attempt itself could
    /// not complete.</summary>
    public TimeSpan Next(bool definitive)
    {
        if (definitive)
        {
            // A refusal ends any transient run, so a later transient failure starts again at its
            // base delay.
            _transient = 0;
            _refused++;
            // With no delay from DelayAfter, the cap is used so refusals keep retrying. The floor
            // catches any step that jitter would push below 30 seconds.
            var delay = Refused.DelayAfter(_refused) ?? Refused.MaxDelay;
            return delay < RefusedFloor ? RefusedFloor : delay;
        }

        _refused = 0;
        _transient++;
        // The same fallback applies: with no delay, the transient cap is used.
        return _transientPolicy.DelayAfter(_transient) ?? _transientPolicy.MaxDelay;
    }

    public void Reset()
    {
        _transient = 0;
        _refused = 0;
    }
}
