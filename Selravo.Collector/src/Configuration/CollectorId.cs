/*
 * Mints new collector identifiers by passing the col_ prefix to SurrogateId.Mint.
 */
using Selravo.Core.Configuration;

namespace Selravo.Collector.Configuration;

internal static class CollectorId
{
    public const string Prefix = "col_";

    public static string New() => SurrogateId.Mint(Prefix);
}
