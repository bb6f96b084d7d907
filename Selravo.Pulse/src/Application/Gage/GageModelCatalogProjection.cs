using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// The single computation of the Gage model catalog document: Pulse's own wire shape over the
/// <see cref="GageProvider"/> set.
/// </summary>
internal static class GageModelCatalogProjection
{
    /// <summary>
    /// Flattens every enabled model on an enabled provider into the wire DTOs, ordered by handle, and
    /// resolves the default handle. The explicitly marked default wins when it resolves. Otherwise the
    /// first cataloged handle is used, so the catalog has a usable default while at least one model
    /// answers.
    /// </summary>
    public static GageModelCatalogDto Project(
        IEnumerable<GageProvider> providers,
        GagePulseLicenseDto? license = null)
    {
        // The collection is materialized once because it is enumerated twice, for the model list
        // and for the explicit default.
        var all = providers as IReadOnlyCollection<GageProvider> ?? providers.ToList();

        var models = all
            .Where(p => p.Enabled)
            .SelectMany(p => p.Models
                .Where(m => m.Enabled)
                .Select(m => new GageModelDto(
                    Handle: GageDefaultModelRules.Handle(p, m),
                    DisplayName: m.DisplayName,
                    Wire: p.Wire)))
            .OrderBy(m => m.Handle, StringComparer.Ordinal)
            .ToList();

        // This is computed from the full set, not the filtered list, but ExplicitDefault applies
        // the same enabled filters, so the result is always one of the listed handles or null.
        var explicitDefault = GageDefaultModelRules.ExplicitDefault(all);

        // Falling back to the first handle in ordinal order gives a default whenever any model is
        // listed; only an empty catalog yields a null default.
        return new GageModelCatalogDto(
            models,
            Default: explicitDefault ?? models.FirstOrDefault()?.Handle,
            PulseLicense: license);
    }

    /// <summary>
    /// Whether two projections publish the same catalog (default and models, in order) regardless of
    /// their license attachments.
    /// </summary>
    public static bool SameCatalog(GageModelCatalogDto a, GageModelCatalogDto b) =>
        string.Equals(a.Default, b.Default, StringComparison.Ordinal) && a.Models.SequenceEqual(b.Models);
}
