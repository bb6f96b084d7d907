using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Singleton <see cref="IConnectorSubscriptionLabels"/> — the broker's durable-id → operator-label
/// hint dictionary (architecture §4.10 / §5.3). The single owner of the id→label mapping the
/// admin portal dump needs: the dispatcher's reference implementation writes it on subscribe and
/// drops the entry on unsubscribe, and the status module reads it.
/// </summary>
/// <remarks>
/// <para>
/// <b>Diagnostic hint only.</b> A miss is a legitimate state — a request whose
/// <see cref="SubscriptionRequest.DiagnosticLabel"/> is empty leaves no entry. No architectural
/// behaviour may branch on a label, a missing entry, or a collision — identity keeps keying on
/// <see cref="Guid"/>. Forensic information stands on its own; it is not — and never substitutes
/// for — the identity fields. Collisions need no tiebreaking: labels are not unique across the
/// broker, and uniqueness is neither required nor enforced.
/// </para>
/// <para>
/// <b>Never evicted</b> other than by the dispatcher's unsubscribe-path removal, so the table is
/// bounded by the set of currently-dispatched subscriptions. It is a best-effort hint, never the
/// authority.
/// </para>
/// <para>
/// <b>Atomicity (E2/E10/P05/U2).</b> Since
/// <see cref="IConnectorSubscriptionDispatcher.SubscribeAsync"/> carries a batch, the
/// dictionary is seeded <b>before</b> the originator arms anything, by way of the batched
/// <see cref="SetMany(IReadOnlyList{SubscriptionRequest})"/> overload the dispatcher calls with
/// the whole <see cref="SubscriptionRequest"/> batch (in submission order — a later entry for an
/// already-labelled Guid replaces the earlier hint).
/// </para>
/// </remarks>
public sealed class ConnectorSubscriptionLabels : IConnectorSubscriptionLabels
{
    /// <summary>
    /// Keyed by subscription Guid; holds only non-blank labels.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _labels = new();

    /// <summary>
    /// Records <paramref name="label"/> as the operator hint for arming <paramref name="id"/>.
    /// </summary>
    /// <remarks>
    /// A null, empty, or whitespace <paramref name="label"/> is a no-op — the dictionary only ever
    /// holds real labels, so <see cref="ConcurrentDictionary{TKey,TValue}.Count"/> stays an honest
    /// count of labelled armings and the redaction-absence contract ("no label ⇒ no match") is
    /// enforced at the single point where bytes enter the map.
    /// </remarks>
    public void Set(Guid id, string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return;

        _labels[id] = label;
    }

    /// <summary>
    /// Records <paramref name="requests"/>' operator hints in submission order (E2+E10/P05/U2):
    /// later entries for an already-labelled Guid replace earlier ones. Null or whitespace
    /// <see cref="SubscriptionRequest.DiagnosticLabel"/> is a no-op per element, per the
    /// <see cref="Set(Guid, string)"/> contract.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="requests"/> is null (fail-loud defensive-input discipline).
    /// </exception>
    public void SetMany(IReadOnlyList<SubscriptionRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);

        for (var i = 0; i < requests.Count; i++)
        {
            var request = requests[i];
            // The same blank check as Set, so a batch and a single call store exactly the same set
            // of labels.
            if (string.IsNullOrWhiteSpace(request.DiagnosticLabel))
                continue;

            // Later duplicates in the batch overwrite earlier ones because iteration follows list
            // order.
            _labels[request.SubscriptionId] = request.DiagnosticLabel!;
        }
    }

    /// <summary>
    /// Removes the label recorded for <paramref name="id"/>. Missing id is a no-op.
    /// </summary>
    public void Remove(Guid id)
        => _labels.TryRemove(id, out _);

    /// <summary>
    /// Bulk removal — removes every <paramref name="ids"/> entry in one call so the slot mirrors
    /// the bulk vocabulary the Subscribe slot uses.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="ids"/> is null (fail-loud defensive-input discipline).
    /// </exception>
    public void RemoveMany(IReadOnlyList<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        for (var i = 0; i < ids.Count; i++)
        {
            // Missing ids are ignored, so removing an already-removed batch is harmless.
            _labels.TryRemove(ids[i], out _);
        }
    }

    /// <summary>
    /// Projects the loggable shape (architecture §4.10.5). Self-resolving and diagnostic-only:
    /// <see cref="LoggableSubscriptionId.Label"/> is null when no hint exists, and rows are never
    /// collapsed on it.
    /// </summary>
    public LoggableSubscriptionId Loggable(Guid id)
        => new(id, _labels.TryGetValue(id, out var label) ? label : null);
}
