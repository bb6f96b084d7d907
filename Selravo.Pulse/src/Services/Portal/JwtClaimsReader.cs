using Microsoft.IdentityModel.JsonWebTokens;

namespace Selravo.Pulse.Services.Portal;

/// <summary>
/// Reads single claims from a licence JWT as it came from the Portal. Nothing is verified here:
/// the caller only needs the issue time and the instance the licence is bound to.
/// </summary>
internal static class JwtClaimsReader
{
    /// <summary>The <c>iat</c> claim in Unix seconds; 0 and false when the token or claim is unreadable.</summary>
    public static bool TryReadIat(string? jwt, out long issuedAtUnix)
    {
        issuedAtUnix = 0;
        return TryRead(jwt, out var token) && token.TryGetPayloadValue("iat", out issuedAtUnix);
    }

    /// <summary>The <c>iid</c> (instance id) claim; false when the token or a non-blank claim is missing.</summary>
    public static bool TryReadIid(string? jwt, out string instanceId)
    {
        instanceId = string.Empty;
        if (!TryRead(jwt, out var token) || !token.TryGetPayloadValue("iid", out string? iid) || string.IsNullOrWhiteSpace(iid))
        {
            return false;
        }

        instanceId = iid;
        return true;
    }

    private static bool TryRead(string? jwt, out JsonWebToken token)
    {
        token = null!;
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return false;
        }

        try
        {
            token = new JsonWebToken(jwt);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
