/*
 * Client method the publisher calls on all hub clients for each entry.
 */
namespace Selravo.Core.Logging.Streaming;

public interface ISelravoLogHubClient
{
    Task ReceiveLogEntry(SelravoLogEntry entry);
}
