namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Pulse's provider-pinned Gage model catalog - the runtime-binding shape this host needs to pin
/// agent models and put them on the wire. Provider plumbing, not the display contract.
/// </summary>
/// <param name="Models">
/// Enabled models Pulse currently offers, in Pulse's priority order. May be empty (Pulse reachable, bound to OAuth, but
/// no model configured and no managed AI key) - the catalog is still successfully pinned; the assistant stays not-ready
/// until a model exists.
/// </param>
/// <param name="Default">
/// Effective default handle, or null when <paramref name="Models"/> is empty. This is Pulse's own effective default -
/// an accessible deployment default if set, else the best available model (Pulse falls back automatically) - never a
/// local sentinel.
/// </param>
/// <param name="PulseLicense">
/// Pulse's license state and whether it entitles Gage (null when Pulse didn't report one), so the assistant can be
/// marked unavailable with a reason instead of silently vanishing.
/// </param>
public sealed record GageModelCatalog(IReadOnlyList<GageCatalogModel> Models, string? Default, GagePulseLicense? PulseLicense = null)
{
    /// <summary>
    /// Trusted comparison for catalog-change detection: <see cref="Models"/> is compared element-wise in order. Pulse emits a stable
    /// priority order, so normalized (alphabetized) sources produce deterministic snapshots.
    /// </summary>
    public bool ContentEquals(GageModelCatalog? other) =>
        other is not null
        && string.Equals(Default, other.Default, StringComparison.Ordinal)
        && Equals(PulseLicense, other.PulseLicense)
        && Models.SequenceEqual(other.Models);

    /// <summary>Unpinned placeholder: nothing published or fetched yet. Replaced on the first successful pin or push.</summary>
    public static GageModelCatalog Empty { get; } = new(Array.Empty<GageCatalogModel>(), null);
}
