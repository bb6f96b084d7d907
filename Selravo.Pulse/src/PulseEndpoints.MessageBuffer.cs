/*
 * Buffers messages received by Pulse by storing each payload as a new message, waking the
 * forwarder, notifying administrators' UI clients and recording the sending instance locally.
 * ReceiveMessagesAsync feeds payloads one by one into BufferMessageAsync. Storage and signalling
 * run first and are not guarded. The UI push and instance recording each catch and log their own
 * failures, so neither can undo a stored message or stop the batch.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Pulse;
using Selravo.Pulse.App;
using Selravo.Pulse.Domain.Licenses;
using Selravo.Pulse.Domain.Messages;
using Selravo.Pulse.Services.Instances;
using Selravo.Pulse.Services.Messages;
using Selravo.Pulse.Services.Portal;
using Selravo.Portal.Shared.Instances;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Messages;
using Selravo.Portal.Shared.Notifications;
using Selravo.Pulse.Shared.Clients;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    private static async Task BufferMessageAsync(
        IPulse pulse,
        MessagePayloadDto payload,
        MessageForwardSignal? forwardSignal,
        IHubContext<UIHub, IUIHubClient> uiHub,
        ILogger logger)
    {
        // Stale messages are evicted on every call, before the new one is added.
        await MessageRetention.EvictStaleAsync(pulse.Messages);

        // A fresh GUID id means two identical payloads still become two distinct messages.
        var message = new Message
        {
            Id = Guid.NewGuid().ToString(),
            ReceivedAt = DateTime.UtcNow,
            PayloadJson = JsonSerializer.SerializeToUtf8Bytes(payload),
        };
        await pulse.Messages.AddAsync(message);
        // Raised only after the message is stored; a null signal simply skips waking the
        // forwarder.
        forwardSignal?.Notify();

        try
        {
            await uiHub.Clients.Group("administrators").UiReceiveMessage(new UiMessageReceived(
                message.Id,
                message.ReceivedAt,
                MessageCatalogRowMapper.NormalizeField(payload.Product),
                MessageCatalogRowMapper.NormalizeField(payload.Component),
                MessageCatalogRowMapper.NormalizeField(payload.Instance),
                MessageCatalogRowMapper.NormalizeField(payload.Version),
                MessageCatalogRowMapper.NormalizeField(payload.Message)));
        }
        catch (Exception ex)
        {
            logger.LogWarning("UiReceiveMessage push failed for buffered message {Id}: {Error}",
                message.Id, ex.Message);
        }

        try
        {
            var write = await LocalInstanceRecorder.RecordFromMessageAsync(pulse, payload, logger);
            // Only a newly created instance or a changed label is pushed; a null result or an
            // unchanged known instance sends nothing.
            if (write is { } instanceWrite && (instanceWrite.Created || instanceWrite.LabelChanged))
            {
                await CacheSyncService.PushInstanceChangedToUiAsync(
                    uiHub,
                    instanceWrite.Instance,
                    instanceWrite.Created ? ChangeType.Created : ChangeType.Updated,
                    logger);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("Local instance row creation failed for message {Id} (instance {InstanceId}): {Error}",
                message.Id, payload.Instance, ex.Message);
        }
    }

    /// <summary>
    /// Buffers each received message in turn, in the order given.
    /// </summary>
    internal static async Task ReceiveMessagesAsync(
        IEnumerable<MessagePayloadDto> payloads,
        IPulse pulse,
        IHubContext<UIHub, IUIHubClient> uiHub,
        ILogger logger,
        MessageForwardSignal? forwardSignal = null)
    {
        // Payloads are awaited one at a time to keep their order; an exception from eviction or
        // storage escapes and leaves later payloads unbuffered.
        foreach (var payload in payloads)
        {
            await BufferMessageAsync(pulse, payload, forwardSignal, uiHub, logger);
        }
    }

    internal static class LinkErrors
    {
        public const string NoPendingLogin = "no_pending_login";
        public const string AlreadyLinked = "already_linked";
        public const string LinkFailed = "link_failed";
    }
}
