namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// Sparkplug B <c>DataType</c> codes used by this adapter (a subset of the Tahu
/// <c>DataType</c> enumeration).
/// </summary>
internal static class SparkplugDataType
{
    /// <summary>
    /// Each constant must equal the DataType member of the same name; metrics store the datatype as
    /// uint, so the constants are uint.
    /// </summary>
    public const uint Int32 = 3;
    public const uint Int64 = 4;
    public const uint Float = 9;
    public const uint Double = 10;
    public const uint Boolean = 11;
    public const uint String = 12;
    public const uint DateTime = 13;
}
