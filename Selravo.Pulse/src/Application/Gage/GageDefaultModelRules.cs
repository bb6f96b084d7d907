using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// Pure, storage-free rules for the catalog's default model. They resolve the explicit default handle
/// and refuse a provider save that would leave that default on a disabled model or remove it. They also
/// clear the mark from other providers when a model is made the default. Everything here works on the
/// loaded provider set, with no I/O, so the rules can be tested without a store.
/// </summary>
internal static class GageDefaultModelRules
{
    /// <summary>Domain-level type name for entity-invalid-operation errors raised by these rules.</summary>
    private const string Entity = nameof(GageProvider);

    /// <summary>
    /// The wire handle of a model on a provider: the provider's id and the model's id, joined by a slash.
    /// </summary>
    public static string Handle(GageProvider provider, LogicalModel model) => $"{provider.Id}/{model.Id}";

    /// <summary>
    /// The save-time shape rule for a provider write: at most one model may carry <c>IsDefault</c>.
    /// Returns the error to refuse with, or <c>null</c> when the request is acceptable.
    /// </summary>
    public static Error? Validate(GageProviderRequest request)
    {
        // A request with no model list counts as marking none, so it passes this rule.
        var marked = (request.Models ?? []).Where(m => m.IsDefault).ToList();

        // Exactly one mark or none are both accepted; only two or more are refused.
        if (marked.Count > 1)
        {
            return Error.EntityInvalidOperation(
                Entity,
                $"Only one model can be the default model; this request marks {marked.Count} " +
                $"({string.Join(", ", marked.Select(m => m.Id))}). Mark exactly one.");
        }

        return null;
    }

    /// <summary>
    /// The catalog's explicit default handle: an enabled model, on an enabled provider, whose
    /// <c>IsDefault</c> flag is set. Returns <c>null</c> when no such model exists, for example when
    /// none is marked, the marked one is disabled, or its provider is disabled. If several qualify,
    /// the lowest handle by ordinal order wins.
    /// </summary>
    public static string? ExplicitDefault(IEnumerable<GageProvider> providers) => providers
        .Where(p => p.Enabled)
        .SelectMany(p => p.Models
            .Where(m => m.Enabled && m.IsDefault)
            .Select(m => Handle(p, m)))
        .OrderBy(h => h, StringComparer.Ordinal)
        .FirstOrDefault();

    /// <summary>
    /// Whether the loaded set has any model that answers at all—an enabled provider carrying an
    /// enabled model—regardless of which entry, if any, wears the default mark.
    /// </summary>
    public static bool AnyUsableModel(IEnumerable<GageProvider> providers) =>
        providers.Any(p => p.Enabled && p.Models.Any(m => m.Enabled));

    /// <summary>
    /// Guards a provider write against losing the catalog's explicit default. It refuses the write only
    /// when all of these hold: there was an explicit default before, none remains after, and some
    /// enabled model is still left in the catalog. A write that leaves no enabled model at all is
    /// allowed.
    /// </summary>
    public static Error? RefuseIfDefaultOrphaned(IEnumerable<GageProvider> before, IEnumerable<GageProvider> after)
    {
        // Nothing to preserve when there's no resolvable marked default in place.
        var mask = ExplicitDefault(before);
        if (mask is null)
        {
            return null;
        }

        // The resulting set is read by two or three passes below, so a lazy sequence is
        // materialized once to avoid re-enumerating it.
        var resulting = after as IReadOnlyCollection<GageProvider> ?? after.ToList();

        // Some enabled model in the resulting catalog still wears the default.
        if (ExplicitDefault(resulting) is not null)
        {
            return null;
        }

        // With no enabled model left there is nothing to move the default to, so emptying the
        // catalog is allowed even though it drops the default.
        if (!AnyUsableModel(resulting))
        {
            return null;
        }

        // A marked entry in the resulting catalog that no longer answers (itself or its provider
        // disabled), named in the error so the operator can see where the default was left.
        var fallback = resulting
            .SelectMany(p => p.Models
                .Where(m => m.IsDefault && (!p.Enabled || !m.Enabled))
                .Select(m => Handle(p, m)))
            .OrderBy(h => h, StringComparer.Ordinal)
            .FirstOrDefault();

        // A mark left on a disabled model or provider gets the message that names it; otherwise
        // the mark was removed or its model deleted, and the message says so.
        return fallback is not null
            ? Error.EntityInvalidOperation(
                Entity,
                $"Model '{mask}' is the default model for this install, and this change would leave the default on " +
                $"'{fallback}', which is disabled (or its provider is) and so cannot be resolved while other models remain " +
                $"in the catalog. Enable it, or mark another enabled model as the default first, then retry.")
            : Error.EntityInvalidOperation(
                Entity,
                $"Model '{mask}' is the default model for this install, and this change would remove it while other models remain " +
                $"in the catalog. Mark another enabled model as the default first, then retry.");
    }

    /// <summary>
    /// The reconcile pass a provider upsert runs before its save-all. Given the full loaded set and the
    /// provider about to be written, it returns the set to save and the other providers whose models were
    /// demoted. When the written provider marks a default, every other provider that also carries a mark
    /// is replaced by a copy with its marks cleared and restamped.
    /// </summary>
    public static (List<GageProvider> All, List<GageProvider> Demoted) Reconcile(
        IEnumerable<GageProvider> before,
        GageProvider written,
        DateTime now)
    {
        // Only the written provider's own marks trigger demotion; a write with no mark leaves
        // every other provider untouched, including their marks.
        var writtenDefaulted = written.Models.Any(m => m.IsDefault);

        // The written provider goes first and replaces any loaded copy with the same id, which the
        // loop below skips.
        var all = new List<GageProvider> { written };
        var demoted = new List<GageProvider>();

        foreach (var p in before.Where(p => p.Id != written.Id))
        {
            // Providers with no mark are kept as the same instances and are not restamped, so only
            // real demotions change UpdatedAt.
            if (writtenDefaulted && p.Models.Any(m => m.IsDefault))
            {
                var demotedProvider = WithDefaultsCleared(p, now);
                all.Add(demotedProvider);
                demoted.Add(demotedProvider);
            }
            else
            {
                all.Add(p);
            }
        }

        return (all, demoted);
    }

    /// <summary>
    /// Returns a copy of <paramref name="provider"/> with every model's <c>IsDefault</c> cleared and
    /// <c>UpdatedAt</c> restamped to <paramref name="now"/>. This is the demote half of
    /// <see cref="Reconcile"/>. Everything else is copied verbatim.
    /// </summary>
    public static GageProvider WithDefaultsCleared(GageProvider provider, DateTime now) => new()
    {
        Id = provider.Id,
        DisplayName = provider.DisplayName,
        Wire = provider.Wire,
        Endpoint = provider.Endpoint,
        UpstreamPath = provider.UpstreamPath,
        ApiKey = provider.ApiKey,
        Enabled = provider.Enabled,

        Models = provider.Models.Select(m => new LogicalModel
        {
            Id = m.Id,
            DisplayName = m.DisplayName,
            RealModelId = m.RealModelId,
            FallbackEnabled = m.FallbackEnabled,
            Enabled = m.Enabled,
            IsDefault = false,
        }).ToList(),

        CreatedAt = provider.CreatedAt,
        UpdatedAt = now,
    };
}
