/*
 * Turns each batch of newly added TVQ samples for one tag into I3X sync update entries and passes
 * the batch to every I3X subscription that matches the tag's dataset and tagname. Nothing is sent
 * when the egress licence check fails. The work is synchronous, so Handle returns an already
 * completed task.
 */
using MediatR;

using Selravo.Core.API.I3x;
using Selravo.Historian.Application.Licensing;
using Selravo.Historian.I3X;
using Selravo.Historian.I3X.DTOs;
using Selravo.Storage.Notifications;

namespace Selravo.Historian.Application.Data;

/// <summary>
/// Fans TVQsAddedNotification out to matching I3X subscriptions.
/// </summary>
internal sealed class TVQsAddedI3xHandler(I3xSubscriptionManager manager, IHistorianLicenseGate licenseGate)
    : INotificationHandler<TVQsAddedNotification>
{
    private readonly I3xSubscriptionManager _manager = manager;
    private readonly IHistorianLicenseGate _licenseGate = licenseGate;


    public Task Handle(TVQsAddedNotification notification, CancellationToken cancellationToken)
    {
        // No live data leaves once the licence has lapsed; the samples are still stored.
        if (_licenseGate.CheckEgress().IsFailure)
        {
            return Task.CompletedTask;
        }

        // The element id is computed once because every sample in one notification shares the same
        // dataset and tagname.
        var elementId = I3xHelpers.CreateElementId(notification.Dataset, notification.Tagname);
        var entries = notification.TVQs.Select(tvq =>
        {
            // The raw value and the quality mapped from its OPC code are passed to
            // I3xQuality.Pair, which returns the value and quality to send together.
            var (value, quality) = I3xQuality.Pair(tvq.Value, I3xQuality.FromOpc(tvq.Quality));
            return new SyncUpdateEntry
            {
                ElementId = elementId,
                Value = value,
                Quality = quality,
                Timestamp = I3xHelpers.FormatTimestamp(tvq.Timestamp),
            };
        }).ToList();

        // An empty TVQs batch yields no entries, and the subscription lookup is skipped.
        if (entries.Count == 0)
            return Task.CompletedTask;

        // The same list instance goes to each matching subscription.
        foreach (var sub in _manager.GetMatchingSubscriptions(notification.Dataset, notification.Tagname))
            sub.Deliver(entries);

        return Task.CompletedTask;
    }
}
