using System;
using System.Text.Json;

using Selravo.Pulse.Domain.Messages;
using Selravo.Portal.Shared.Messages;

namespace Selravo.Pulse.App;

/// <summary>
///     Pulse app-layer vocabulary for the home catalog grid: a pure projection over one stored message — its
///     identity and receive time plus the curated envelope fields — with no Domain version and no lifecycle state.
/// </summary>
public sealed record MessageCatalogRow(
    string Id,
    DateTime ReceivedAt,
    string? Product,
    string? Component,
    string? Instance,
    string? Version,
    string? Type);

/// <summary>
///     Projects one <see cref="Message" /> into the catalog row: the stored message supplies the identity and
///     receive time, the payload envelope (<see cref="MessagePayloadDto" />) supplies the curated fields.
/// </summary>
public static class MessageCatalogRowMapper
{
    public static MessageCatalogRow ToRow(Message message)
    {
        var envelope = TryReadEnvelope(message.PayloadJson);

        return new MessageCatalogRow(
            message.Id,
            message.ReceivedAt,
            NormalizeField(envelope?.Product),
            NormalizeField(envelope?.Component),
            NormalizeField(envelope?.Instance),
            NormalizeField(envelope?.Version),
            NormalizeField(envelope?.Message));
    }

    /// <summary>
    ///     Trims, and collapses empty/whitespace to <c>null</c>.
    /// </summary>
    internal static string? NormalizeField(string? value)
    {
        // The emptiness test runs before trimming, so "  x " becomes "x" and "   " becomes null.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static MessagePayloadDto? TryReadEnvelope(byte[] payloadJson)
    {
        // The null check stays despite the non-nullable parameter, because stored rows may still
        // hold no payload; both null and empty give a row with only Id and ReceivedAt.
        if (payloadJson is null || payloadJson.Length == 0)
        {
            return null;
        }

        // Malformed JSON is swallowed so that one bad payload shows up as a sparse row and does
        // not fail the whole grid.
        try
        {
            return JsonSerializer.Deserialize<MessagePayloadDto>(payloadJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
