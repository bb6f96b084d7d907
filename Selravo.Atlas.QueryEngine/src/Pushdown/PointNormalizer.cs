namespace Selravo.Atlas.QueryEngine.Pushdown;

/// <summary>Point-level normalization making multi-variable points arrive together, one row per anchor timestamp.</summary>
public static class PointNormalizer
{
    /// <summary>One input to the aligner, identified by <see cref="Key"/> in each aligned row.</summary>
    public abstract record AlignerInput(string Key);

    /// <summary>A time-series input. Inputs with <paramref name="ContributesToAnchor"/> set add every timestamp of their time axis to the anchor timeline; every series input is sampled at each anchor.</summary>
    public sealed record SeriesInput(string Key, RangeRetrievalResult Series, bool ContributesToAnchor = true) : AlignerInput(Key);

    /// <summary>A constant input resolved at each anchor timestamp through <paramref name="ResolveAt"/>.</summary>
    public sealed record ConstantInput(string Key, Func<long, CancellationToken, ValueTask<object?>> ResolveAt) : AlignerInput(Key);

    /// <summary>One normalized point: its timestamp and the per-input values keyed by <see cref="AlignerInput.Key"/> at that anchor.</summary>
    public sealed record AlignedRow(long Anchor, IReadOnlyDictionary<string, object?> Values);

    /// <summary>Builds the anchor timeline as the union of every contributing series' time axis (ascending, duplicates collapsed) and returns one row per anchor with each input's value at that anchor.</summary>
    public static async ValueTask<IReadOnlyList<AlignedRow>> AlignAsync(
        IReadOnlyList<AlignerInput> inputs,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // SortedSet keeps anchors ascending and collapses a timestamp shared by several series
        // into one row, e.g. axes {10, 20} and {20, 30} give anchors 10, 20, 30.
        var anchors = new SortedSet<long>();
        foreach (var input in inputs)
        {
            // Only series flagged as contributing define the timeline; non-contributing series and
            // constants are still sampled at every anchor but never add a timestamp.
            if (input is not SeriesInput { ContributesToAnchor: true } contributing)
                continue;

            foreach (var value in contributing.Series.Values)
            {
                // Values whose time-axis field yields no timestamp are skipped, so they never
                // create an anchor.
                if (RangeRetrievalResult.TryGetTimestampTicks(value, contributing.Series.TimeAxisField, out var ticks))
                    anchors.Add(ticks);
            }
        }

        // With no contributing timestamps no constant is ever resolved and the result is empty.
        if (anchors.Count == 0)
            return [];

        var rows = new List<AlignedRow>(anchors.Count);
        foreach (var anchor in anchors)
        {
            // Observe cancellation once per anchor so a cancelled request stops the whole alignment.
            ct.ThrowIfCancellationRequested();
            var values = new Dictionary<string, object?>(inputs.Count, StringComparer.Ordinal);
            foreach (var input in inputs)
            {
                // Assigning by indexer means a repeated key keeps the value of the later input
                // instead of throwing.
                values[input.Key] = input switch
                {
                    SeriesInput series => series.Series.SampleAt(anchor),
                    ConstantInput constant => await constant.ResolveAt(anchor, ct),
                    _ => null
                };
            }

            rows.Add(new AlignedRow(anchor, values));
        }

        return rows;
    }
}
