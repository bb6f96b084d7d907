namespace Selravo.Connect.IETF.Http.Config;

/// <summary>Maps a JSONPath within the response item to a named, typed column.</summary>
internal sealed class ColumnMapping
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";         // JSONPath relative to item, e.g. $.speed
    /// <summary>
    /// Scale and Offset apply only to numeric values: 20 °C with Scale 1 and Offset 273.15 gives
    /// 293.15.
    /// </summary>
    public string Type { get; set; } = "double";   // double | string | bool
    /// <summary>Multiply numeric value by this after reading (unit conversion).</summary>
    public double Scale { get; set; } = 1.0;
    /// <summary>Add this to numeric value after scaling (e.g. °C → K: Offset = 273.15).</summary>
    public double Offset { get; set; } = 0.0;
}
