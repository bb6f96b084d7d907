/*
 * Mints visual ids by passing the "trd_" prefix to SurrogateId.Mint.
 */
using Selravo.Core.Configuration;

namespace Selravo.Explorer.Migration.Sources;

internal static class VisualId
{
    public const string Prefix = "trd_";

    public static string New() => SurrogateId.Mint(Prefix);
}
