namespace Selravo.Core.API.I3x
{
    /// <summary>
    /// OPC quality codes mapped to i3X wire qualities: <c>QUALITY_GOOD = 192</c>,
    /// <c>QUALITY_UNCERTAIN = 64</c>, everything else bad.
    /// </summary>
    public static class I3xQuality
    {
        // the i3X wire quality literals
        public const string Good = "Good";
        /// <summary>
        /// GoodNoData is never produced by FromOpc; it only arises from Pair, when a non-Bad
        /// reading has no value.
        /// </summary>
        public const string GoodNoData = "GoodNoData";
        /// <summary>
        /// Pair blanks the value for Bad, so a Bad reading never carries a payload on the wire.
        /// </summary>
        public const string Bad = "Bad";
        public const string Uncertain = "Uncertain";

        /// <summary>Map an OPC quality code to an i3X wire quality by its quality bits.</summary>
        public static string FromOpc(int opcQuality) => (opcQuality & 0xC0) switch
        {
            0xC0 => Good,
            0x40 => Uncertain,
            _ => Bad
        };

        /// <summary>The wire rule for a value with no payload: Bad/GoodNoData carry no value;
        /// any other reading keeps its quality, and a reading without a value becomes
        /// GoodNoData.</summary>
        public static (object? Value, string Quality) Pair(object? value, string quality) =>
            quality == Bad || quality == GoodNoData
                ? (null, quality)
                : value is null
                    ? (null, GoodNoData)
                    : (value, quality);
    }
}
