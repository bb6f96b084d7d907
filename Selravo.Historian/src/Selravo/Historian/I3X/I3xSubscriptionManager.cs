using Microsoft.Extensions.Configuration;
using Selravo.Core.API.I3x.Subscriptions;
using Selravo.Historian.I3X.DTOs;

namespace Selravo.Historian.I3X;

/// <summary>
/// Historian's I3X <see cref="I3xSubscriptionRegistry{TItem,TUpdate}"/>: one
/// subscription may watch many datasets/tags.
/// </summary>
public sealed class I3xSubscriptionManager : I3xSubscriptionRegistry<MonitoredItem, SyncUpdateEntry>
{
    /// <summary>
    /// Initializes the registry for Historian.
    /// </summary>
    /// <param name="options">Optional subscription options; null uses defaults.</param>
    public I3xSubscriptionManager(I3xSubscriptionOptions? options = null) : base(options)
    {
    }

    /// <summary>
    /// Resolves registry options from Historian's own configuration
    /// partition.
    /// </summary>
    /// <param name="configuration">Configuration to read from.</param>
    /// <returns>Resolved <see cref="I3xSubscriptionOptions"/>.</returns>
    public static I3xSubscriptionOptions ResolveOptions(IConfiguration configuration) => new()
    {
        Ttl = TimeSpan.FromSeconds(configuration.GetValue("I3x:SubscriptionTtlSeconds",
            (int)I3xSubscriptionOptions.DefaultTtl.TotalSeconds))
    };

    /// <summary>
    /// Returns every subscription whose item set contains the given element,
    /// so a single tag update can be fanned out to whichever
    /// subscribers are interested in it.
    /// </summary>
    public IEnumerable<I3xSubscription<MonitoredItem, SyncUpdateEntry>> GetMatchingSubscriptions(string dataset, string tagname)
    {
        // The key is built with the same helper used for element ids, so it compares equal to the
        // keys held in Items.
        var elementId = I3xHelpers.CreateElementId(dataset, tagname);
        // This is a lazy iterator, so Active() is read when the caller enumerates, not when this
        // method is called.
        foreach (var s in Active())
        {
            // A key lookup yields each subscription at most once, however many items it holds.
            if (s.Items.ContainsKey(elementId))
                yield return s;
        }
    }
}
