/*
 * Builds Explorer trend objects for tests. Reference binds a source id to a JSON element holding
 * dataset and item properties. Visual wraps one such reference in a one-band line trend, filed
 * under the given folder, with no frames and no context items.
 */
using System.Text.Json;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Tests;

/// <summary>Trend visuals as the UI saves them.</summary>
internal static class Trends
{
    /// <summary>
    /// The binding's property names are dataset and item, and browse results and hub updates are
    /// matched on that same item key.
    /// </summary>
    public static ItemReference Reference(string sourceId, string dataset, string tag) =>
        new(sourceId, JsonSerializer.SerializeToElement(new { dataset, item = tag }));

    public static TrendVisual Visual(string name, string folderId, string sourceId, string dataset, string tag)
    {
        // A relative period built from a one-hour span and a zero-second span.
        var period = new TrendPeriod(TrendMode.Relative, null, new TrendSpan(1, TrendTimeUnit.Hour), new TrendSpan(0, TrendTimeUnit.Second));
        var item = new TrendBandItem(Reference(sourceId, dataset, tag), tag, "degC", 0, true, null, TrendItemType.Line,
            JsonSerializer.SerializeToElement(new { color = "#ff0000" }));
        var band = new TrendBand("Band 1", 0, new Dictionary<string, TrendBandItem> { ["item1"] = item },
            new TrendBandDisplay(null, new TrendAxis(TrendScale.Auto, null, null, false, true)));
        return new TrendVisual(name, folderId,
            new Dictionary<string, TrendFrame>(),
            new Dictionary<string, TrendBand> { ["band1"] = band },
            new TrendContext(period, new Dictionary<string, TrendContextItem>()),
            new TrendVisualDisplay(TrendLayout.Stacked, TrendView.Chart));
    }
}
