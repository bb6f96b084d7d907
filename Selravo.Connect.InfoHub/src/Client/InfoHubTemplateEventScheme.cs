/*
 * Immutable record pairing a template event scheme's Id with Name.
 */
namespace Selravo.Connect.InfoHub.Client;

public sealed record InfoHubTemplateEventScheme(int Id, string Name);
