using System.Security.Claims;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Resolves the authenticated caller's identity and roles from an HTTP
/// <see cref="ClaimsPrincipal"/>.
/// </summary>
public static class ClaimsPrincipalIdentityResolver
{
    /// <summary>
    /// Resolves a stable user identifier from a <see cref="ClaimsPrincipal"/>,
    /// preferring a <c>nameidentifier</c> claim, then a <c>sub</c>/JWT "subject"
    /// claim, then the principal's <c>Identity.Name</c>. Returns null when the
    /// principal is null or unauthenticated.
    /// </summary>
    public static string? ResolveActingUser(ClaimsPrincipal? user)
    {
        // An unauthenticated principal yields null even when it carries claims, so anonymous
        // callers never get an identifier.
        if (user is null || !(user.Identity?.IsAuthenticated ?? false))
            return null;

        var identifier = user.FindFirstValue(ClaimTypes.NameIdentifier)
            ?? user.FindFirstValue("sub")
            ?? user.Identity.Name;

        // An empty claim value is treated like a missing one, so callers see null rather than "".
        return string.IsNullOrEmpty(identifier) ? null : identifier;
    }

    /// <summary>
    /// Collects all role-claim values from the principal, de-duplicated. Returns an
    /// empty collection when the principal is null or unauthenticated.
    /// </summary>
    public static IReadOnlyCollection<string> ResolveRoles(ClaimsPrincipal? user)
    {
        if (user is null || !(user.Identity?.IsAuthenticated ?? false))
            return [];

        // Roles are gathered across every identity on the principal, each using its own
        // RoleClaimType; duplicates are removed case-sensitively, so "Admin" and "admin" both
        // remain.
        return user.Identities
            .SelectMany(identity => identity.FindAll(identity.RoleClaimType))
            .Select(claim => claim.Value)
            .Where(value => !string.IsNullOrEmpty(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
