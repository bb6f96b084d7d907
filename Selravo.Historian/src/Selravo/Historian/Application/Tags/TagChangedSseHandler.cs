/*
 * Forwards each tag change notification to the matching server-sent-event connections. It wraps
 * the tag name and a TagChangedResponse in an SseTagEvent and writes it into each connection's
 * channel. Nothing is awaited, and the method returns an already completed task.
 */
using MediatR;
using Selravo.Historian.Shared;
using Selravo.Historian.Sse;
using Selravo.Storage.Notifications;

namespace Selravo.Historian.Application.Tags;

/// <summary>
/// Handles tag change notifications and broadcasts them to SSE subscribers.
/// </summary>
internal sealed class TagChangedSseHandler : INotificationHandler<TagChangedNotification>
{
    private readonly ISseConnectionManager _sseManager;

    public TagChangedSseHandler(ISseConnectionManager sseManager)
    {
        _sseManager = sseManager;
    }

    public Task Handle(TagChangedNotification notification, CancellationToken cancellationToken)
    {
        var connections = _sseManager.GetMatchingTagConnections(notification.Dataset, notification.Tagname);

        var response = new TagChangedResponse
        {
            Dataset = notification.Dataset,
            Tagname = notification.Tagname,
            TagInfo = notification.TagInfo is null ? null : TagInfoExtensions.From(notification.TagInfo),
            Type = (Selravo.Historian.Shared.NotificationType)notification.Type,
            Timestamp = notification.Timestamp
        };

        var sseEvent = new SseTagEvent(notification.Tagname, response);

        foreach (var connection in connections)
        {
            // TryWrite never blocks, so when a channel refuses the event, for example because it
            // is full or completed, that connection misses this event and the false result is
            // ignored.
            connection.Channel.Writer.TryWrite(sseEvent);
        }

        return Task.CompletedTask;
    }
}
