namespace Selravo.Historian.I3X;

/// <summary>
/// Monitored item for change events.
/// </summary>
public record MonitoredItem
{
    /// <summary>
    /// Unset members read as empty strings rather than null.
    /// </summary>
    public string TagElementId { get; init; } = "";
    public string Dataset { get; init; } = "";
    public string Tagname { get; init; } = "";
    public string RegisteredAs { get; init; } = "";
    public int MaxDepth { get; init; } = 1;
}
