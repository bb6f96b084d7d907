/*
 * Immutable search hit carrying an integer Id, object Type and Name.
 */
namespace Selravo.Connect.InfoHub.Client;

public sealed record InfoHubSearchResult(int Id, InfoHubSearchObjectType Type, string Name);
