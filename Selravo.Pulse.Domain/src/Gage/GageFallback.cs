namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// Pure fallback-chain selection (no I/O). Resolution:
/// 1. If the requested provider and model are enabled → primary.
/// 2. If fallback for this model is enabled → same logical model on every other enabled provider
///    with the same wire that has the model enabled with fallback enabled.
/// 3. Otherwise refuse.
/// </summary>
public static class GageFallback
{
    public static IReadOnlyList<GageModelResolution> SelectAttempts(
        IReadOnlyList<GageProvider> providers,
        GageModelHandle handle)
    {
        GageProvider? primary = providers.FirstOrDefault(p => p.Id == handle.ProviderId);
        LogicalModel? primaryModel = primary?.Models.FirstOrDefault(m => m.Id == handle.LogicalModelId);
        // A missing or disabled primary provider or model returns an empty list, even when
        // fallbacks exist.
        if (primary is null || primaryModel is null || !primary.Enabled || !primaryModel.Enabled)
            return Array.Empty<GageModelResolution>();

        // The primary always comes first; the fallbacks follow in the order of the providers list.
        List<GageModelResolution> attempts = new List<GageModelResolution> { new GageModelResolution(primary, primaryModel) };

        // Only the primary model's flag turns fallback on; each candidate must also be enabled and
        // have fallback enabled.
        if (primaryModel.FallbackEnabled)
            foreach (GageProvider other in providers)
            {
                // A fallback must use the same wire as the primary, so the request format stays
                // valid.
                if (other.Id == primary.Id || !other.Enabled || other.Wire != primary.Wire)
                    continue;
                LogicalModel? candidate = other.Models.FirstOrDefault(
                    m => m.Id == handle.LogicalModelId && m.Enabled && m.FallbackEnabled);
                if (candidate is not null)
                    attempts.Add(new GageModelResolution(other, candidate));
            }

        return attempts;
    }
}
