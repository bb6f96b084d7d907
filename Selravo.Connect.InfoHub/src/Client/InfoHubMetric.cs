/*
 * Immutable record pairing a metric's integer Id with its Name.
 */
namespace Selravo.Connect.InfoHub.Client;

public sealed record InfoHubMetric(int Id, string Name);
