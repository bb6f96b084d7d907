namespace Selravo.Connect.IETF.Http.Config;

internal sealed class SseConfig
{
    /// <summary>
    /// Path appended to BaseUrl for the stream.
    /// </summary>
    public string StreamPath { get; set; } = "";
    public string? TimestampPath { get; set; }
    public string? TimestampFormat { get; set; }
    /// <summary>.NET format string used when <see cref="TimestampFormat"/> = "Custom".</summary>
    public string? TimestampCustomFormat { get; set; }
    public List<ColumnMapping>? Columns { get; set; }
}
