using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Storage;
using Selravo.Pulse.Domain.Clients;

namespace Selravo.Pulse.Application.Auth;

/// <summary>
/// Coarsens agent connection stamps: a client may stamp its <c>LastConnectedAt</c>
/// at most once per <see cref="CoarseningWindow"/>. Reconnect churn within that
/// window resolves to the same stamp, keeping connection-stamp advances off the
/// dispatch probe hot path — a fresh token minted inside a dispatch would
/// otherwise advance the stamp on every probe.
/// </summary>
internal static class ClientConnectionStamp
{
    /// <summary>
    /// For example, with a stamp at 10:00, a connection at 10:04:59 is skipped and one at 10:05:00
    /// is recorded.
    /// </summary>
    public static readonly TimeSpan CoarseningWindow = TimeSpan.FromMinutes(5);

    /// <summary>Whether a connection stamp at <paramref name="nowUtc"/> is due for recording.</summary>
    public static bool IsDue(DateTime? lastConnectedAt, DateTime nowUtc) =>
        lastConnectedAt is not { } stamp || nowUtc - stamp >= CoarseningWindow;

    /// <summary>Records <paramref name="client"/>'s connection stamp; a no-op inside the coarsening window.</summary>
    public static async Task RecordAsync(
        IStorage<Client, string> clients,
        Client client,
        DateTime nowUtc,
        ILogger? logger = null)
    {
        // A client with no stamp yet is always due.
        if (!IsDue(client.LastConnectedAt, nowUtc))
        {
            return;
        }

        try
        {
            // The stamp is set on the instance before the update. If the update fails, this
            // instance still holds nowUtc, so it reads as not due for the rest of the window.
            client.LastConnectedAt = nowUtc;
            await clients.UpdateAsync(client);
        }
        catch (Exception ex)
        {
            // Best-effort presence tracking: a failed stamp must not fail the connection.
            logger?.LogWarning("Failed to record the connection stamp for client {ClientId}: {Exception}",
                client.Id,
                ex.Message);
        }
    }
}
