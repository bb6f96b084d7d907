using System.Security.Claims;

namespace Selravo.Core.API.Auth;

/// <summary>Flattens a <see cref="ClaimsPrincipal"/> into
/// <see cref="MeDto"/>.</summary>
/// <remarks>
/// OIDC puts display names under <c>name</c> and the subject under
/// <c>sub</c>; SAML uses the schemas.xmlsoap.org URIs. Checking both is what
/// keeps <c>/api/me</c> identity-provider-neutral, which is the whole point:
/// the browser must not have to know which provider is configured.
/// </remarks>
public static class MeMapper
{
    /// <summary>The role name that marks an operator.</summary>
    public const string AdminRole = "pulse:administrator";

    private const string OpenModeUserId = "local";
    private const string OpenModeDisplayName = "Local (authentication disabled)";

    /// <summary>Maps a principal that is known to carry an identity.</summary>
    /// <remarks>
    /// Null-safe because <see cref="ClaimsPrincipal.Identity"/> is null on a
    /// principal built via <c>new ClaimsPrincipal()</c>.
    /// </remarks>
    public static MeDto Map(ClaimsPrincipal user, string version)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Every claim is copied, duplicates included, in the principal's order.
        var claims = user.Claims.Select(static c => new ClaimDto(c.Type, c.Value)).ToArray();

        var userId = ResolveUserId(user);
        // Falls back through the OIDC name, the identity name, then the user id, which may itself
        // be empty.
        var displayName = user.FindFirst("name")?.Value ?? user.Identity?.Name ?? userId;

        // Admin status comes only from the role check, never from the claim list.
        return new MeDto(userId, displayName, user.IsInRole(AdminRole), claims, version);
    }

    /// <summary>Writer-preservation mode: anonymous is a permanent, legitimate
    /// operating mode, so <c>/api/me</c> must give it a real answer.</summary>
    /// <remarks>
    /// When auth is enabled the principal is delegated to
    /// <see cref="Map(ClaimsPrincipal, string)"/>; only the explicitly-disabled
    /// configuration synthesises a reading, and it is treated as an
    /// administrator.
    /// </remarks>
    public static MeDto Map(ClaimsPrincipal user, bool authEnabled, string version)
    {
        // Disabled auth ignores the principal entirely, so every caller is reported as the same
        // administrator with no claims.
        if (!authEnabled)
            return new MeDto(
                OpenModeUserId, OpenModeDisplayName, IsAdmin: true,
                Claims: [], version);

        return Map(user, version);
    }

    /// <remarks>Prefers the OIDC subject, which is a stable opaque identifier.</remarks>
    public static string ResolveUserId(ClaimsPrincipal user) =>
        user.FindFirst("sub")?.Value
        ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value
        ?? string.Empty;
}
