/*
 * Mints folder and source ids by passing each type's prefix constant to SurrogateId.Mint.
 */
using Selravo.Core.Configuration;

namespace Selravo.Explorer.Migration.Sources;

internal static class FolderId
{
    public const string Prefix = "fld_";

    public static string New() => SurrogateId.Mint(Prefix);
}

internal static class SourceId
{
    public const string Prefix = "src_";
    public static string New() => SurrogateId.Mint(Prefix);
}
