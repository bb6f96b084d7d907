using System.Runtime.CompilerServices;

namespace Selravo.Historian.PGWire.Protocol;

/// <summary>
/// Postgres type OIDs emitted in RowDescription messages. Matches the upstream
/// Postgres catalog.
/// </summary>
internal static class PgOids
{
    /// <summary>
    /// These values go on the wire as type codes in RowDescription messages, so changing one
    /// changes how clients decode the column.
    /// </summary>
    internal const int Bool = 16;
    internal const int Text = 25;
    internal const int Int4 = 23;
    internal const int Int8 = 20;
    internal const int Float8 = 701;
    /// <summary>
    /// The timestamp type is the zone-aware variant, not plain timestamp.
    /// </summary>
    internal const int TimestampTz = 1184;
}
