using System.Security.Claims;

namespace Selravo.Pulse.Extensions;

public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// The identity that describes the signed-in caller: the first authenticated identity of the
    /// principal, else its first identity, else an empty (anonymous) one.
    /// </summary>
    public static ClaimsIdentity SelectIdentityProfile(this ClaimsPrincipal principal) =>
        principal.Identities.FirstOrDefault(identity => identity.IsAuthenticated)
        ?? principal.Identities.FirstOrDefault()
        ?? new ClaimsIdentity();
}
