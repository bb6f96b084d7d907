using System;
using System.Collections.Generic;
using Selravo.Core.Configuration;

namespace Selravo.Bridge.Migration;

/// <summary>
/// Minting of <c>bridge.config</c> instance ids in the <c>brg_</c> surrogate form.
/// </summary>
internal static class BridgeInstanceId
{
    /// <summary>The minted id's surrogate prefix.</summary>
    public const string Prefix = "brg_";

    /// <summary>Mints a fresh bridge instance id.</summary>
    public static string New() => SurrogateId.Mint(Prefix);

    /// <summary>Mints an id in the <c>brg_</c> surrogate, re-rolled on a rare collision against <paramref name="idsInUse"/>.</summary>
    public static string MintUnique(ISet<string> idsInUse, Func<string>? factory = null)
        => SurrogateId.MintUnique(Prefix, idsInUse, factory);
}
