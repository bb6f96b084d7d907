using Selravo.Core.Domain.Storage;
using Selravo.Pulse.Domain.Messages;

namespace Selravo.Pulse.Services.Messages;

/// <summary>
/// How long a buffered component message is kept while it waits to be forwarded to the Portal.
/// </summary>
public static class MessageRetention
{
    /// <summary>
    /// The retention window. A zero window disables retention: nothing is evicted.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>
    /// Deletes the buffered messages received longer than <see cref="Window"/> ago.
    /// </summary>
    /// <returns>How many messages were evicted.</returns>
    public static async Task<int> EvictStaleAsync(IStorage<Message, string> messages)
    {
        if (Window <= TimeSpan.Zero)
            return 0;

        var cutoff = DateTime.UtcNow - Window;
        var stale = (await messages.GetAllAsync()).Where(message => message.ReceivedAt < cutoff).ToList();

        foreach (var message in stale)
            await messages.DeleteAsync(message.Id);

        return stale.Count;
    }
}
