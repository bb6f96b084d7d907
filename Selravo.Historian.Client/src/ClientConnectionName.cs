/*
 * Pairs a connection name with an optional page that defaults to null.
 */
namespace Selravo.Historian.Client;

public sealed record ClientConnectionName (string Name, string? Page = null);
