/*
 * Writes each newly added TVQ sample to the channel of every SSE connection whose subscription
 * matches the notification's dataset and tagname, once the egress licence check passes. Writing to
 * the channels does not wait, so Handle returns an already completed task.
 */
using MediatR;

using Selravo.Historian.Application.Licensing;
using Selravo.Historian.Shared;
using Selravo.Historian.Sse;
using Selravo.Storage.Notifications;

namespace Selravo.Historian.Application.Data;

/// <summary>
/// Handles TVQsAddedNotification and pushes data to SSE connections subscribed to the specific tagname.
/// </summary>
internal sealed class TVQsAddedSseHandler(
    ISseConnectionManager sseManager,
    IHistorianLicenseGate licenseGate) : INotificationHandler<TVQsAddedNotification>
{
    private readonly ISseConnectionManager _sseManager = sseManager;
    private readonly IHistorianLicenseGate _licenseGate = licenseGate;


    public Task Handle(TVQsAddedNotification notification, CancellationToken cancellationToken)
    {
        // No live data leaves once the licence has lapsed; the samples are still stored.
        if (_licenseGate.CheckEgress().IsFailure)
        {
            return Task.CompletedTask;
        }

        // The matching connections are looked up once per notification, not once per sample.
        var matchingConnections = _sseManager.GetMatchingDataConnections(notification.Dataset, notification.Tagname);

        foreach (var connection in matchingConnections)
        {
            // Each connection gets the samples in the order the notification holds them, with a
            // new event built for every connection and sample pair.
            foreach (var tvq in notification.TVQs)
            {
                var tvqData = new Shared.TVQ
                {
                    Timestamp = tvq.Timestamp,
                    Value = tvq.Value,
                    Quality = tvq.Quality
                };

                var ev = new SseDataEvent(notification.Tagname, tvqData);
                // TryWrite does not wait; if the channel refuses the write, that sample is skipped
                // for that connection and the loop goes on.
                connection.Channel.Writer.TryWrite(ev);
            }
        }

        return Task.CompletedTask;
    }
}
