namespace Selravo.Core.Metrics;

/// <summary>
/// The callers' own usage counter: <b>usage, as opposed to configured capacity</b>.
///
/// <para><b>Driven, not poked.</b> Call sites call <see cref="Increment"/>, a startup step calls
/// <see cref="Seed"/>, and a reconcile walks the real sources and calls <see cref="Reconcile"/>.</para>
///
/// <para><b>The reconcile source is the source of truth, and the tracker is the mirror.</b></para>
/// </summary>
/// <seealso cref="MetricSeries"/>
public interface IUsageTracker
{
    /// <summary>The current reading for <paramref name="metric"/>, or <see langword="null"/> if it was never touched.</summary>
    double? Current(string metric);

    /// <summary>Every metric seen so far, keyed by name, as a point-in-time snapshot.</summary>
    IReadOnlyDictionary<string, MetricUsage> Snapshot();

    /// <summary>
    /// Adds <paramref name="by"/> to <paramref name="metric"/>, creating it at zero first if need be.
    /// A zero <paramref name="by"/> changes nothing.
    /// </summary>
    void Increment(string metric, double by = 1);

    /// <summary>Sets <paramref name="metric"/> to <paramref name="value"/> at startup.</summary>
    void Seed(string metric, double value);

    /// <summary>Forgets <paramref name="metric"/>; returns whether it was known.</summary>
    bool Remove(string metric);

    /// <summary>Sets <paramref name="metric"/> to <paramref name="value"/> as read from the source of truth.</summary>
    void Reconcile(string metric, double value);

    /// <summary>
    /// Subscribes to changes of <paramref name="metric"/>, whenever its value actually moves:
    /// an increment, a seed, or a reconcile. Dispose the result to unsubscribe.
    /// </summary>
    IDisposable Subscribe(string metric, Action<MetricUsage> onChanged);
}
