namespace Selravo.Connect;

/// <summary>
/// Log property names for keying telemetry by connector instance.
/// </summary>
internal static class ConnectorLogProperties
{
    public const string ConnectorId = "ConnectorId";
    public const string ConnectorName = "ConnectorName";

    /// <summary>
    /// Builds a fresh dictionary on each call, so callers may change it freely.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Identity(string id, string name)
        => new Dictionary<string, string> { [ConnectorId] = id, [ConnectorName] = name };
}
