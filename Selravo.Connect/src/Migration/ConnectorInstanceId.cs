using Selravo.Core.Configuration;

namespace Selravo.Connect.Migration;

/// <summary>
/// Minting of <c>connector.config</c> instance ids in the <c>con_</c> surrogate form.
/// </summary>
internal static class ConnectorInstanceId
{
    /// <summary>The minted id's surrogate prefix.</summary>
    public const string Prefix = "con_";

    /// <summary>Mints an id in the <c>con_</c> surrogate, re-rolled on a rare collision against <paramref name="idsInUse"/>.</summary>
    public static string MintUnique(ISet<string> idsInUse) => SurrogateId.MintUnique(Prefix, idsInUse);
}
