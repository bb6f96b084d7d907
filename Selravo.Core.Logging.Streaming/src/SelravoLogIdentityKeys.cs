/*
 * Singleton holding the configured keys, shared by the publisher and the query handler.
 */
namespace Selravo.Core.Logging.Streaming;

public sealed record SelravoLogIdentityKeys(IReadOnlyList<string> Keys);
