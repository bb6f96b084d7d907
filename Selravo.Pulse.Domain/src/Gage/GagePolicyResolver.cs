namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// A policy with the built-in defaults and the user's overrides fully merged — every knob concrete,
/// nothing left to walk. An allow-list of permitted logical model ids.
/// </summary>
public sealed class ResolvedPolicy
{
    /// <summary>
    /// Holds the merged result of the default and user levels, so consumers never consult either
    /// level again.
    /// </summary>
    public required IReadOnlyDictionary<string, Metric> Metrics { get; init; }
    public required IReadOnlyList<string> AllowedModels { get; init; }
}

/// <summary>
/// Folds a more specific policy onto the built-in defaults: each metric it declares replaces the
/// default under the same key, and its <see cref="ResolvedPolicy.AllowedModels"/> replace the defaults'
/// unless empty, since a new user would otherwise receive zero models.
/// </summary>
public static class GagePolicyResolver
{
    /// <summary>
    /// Merges the policy levels. <paramref name="specific"/> may be omitted when only the defaults remain.
    /// </summary>
    public static ResolvedPolicy Resolve( GagePolicy defaults, GagePolicy? specific )
    {
        // Metrics replace per key where the specific level declares its own.
        var metrics = new Dictionary<string, Metric>( defaults.Metrics );
        // With no specific level the result is a fresh copy of the default metrics. Writing into
        // the copy keeps defaults.Metrics untouched, though the Metric objects themselves stay
        // shared.
        if (specific is not null)
            foreach (var (name, metric) in specific.Metrics)
                metrics[name] = metric;

        // The lists are never unioned. A non-empty specific list fully replaces the defaults, so
        // ["a"] over defaults ["a","b"] grants only "a". An empty or absent list takes the
        // defaults.
        var allowedModels = specific is { AllowedModels.Count: > 0 } ? specific.AllowedModels : defaults.AllowedModels;

        // The metrics map is handed out as IReadOnlyDictionary but remains the same Dictionary
        // built above.
        return new ResolvedPolicy
        {
            Metrics = metrics,
            AllowedModels = allowedModels,
        };
    }
}
