using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Selravo.Atlas.Auth;

namespace Selravo.Atlas.Presentation.API.Extensions;

/// <summary>
/// The <see cref="CommitIdentity"/> a request writes as. With auth off every caller is the one
/// local operator; with auth on the signed-in user (name identifier, then <c>sub</c>, then the
/// identity name — the same id the agent's acting user carries), and an unauthenticated caller is
/// <see cref="CommitIdentity.Anonymous"/>.
/// </summary>
public static class WriteAuthorResolver
{
    private static readonly CommitIdentity LocalOperator = new("local", "Local (authentication disabled)");

    public static CommitIdentity ResolveWriteAuthor(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var configuration = context.RequestServices.GetRequiredService<IConfiguration>();
        return ResolveIdentity(context.User, AuthExtensions.IsAuthEnabled(configuration));
    }

    public static CommitIdentity ResolveIdentity(ClaimsPrincipal? user, bool authEnabled)
    {
        if (!authEnabled)
        {
            return LocalOperator;
        }

        if (user?.Identity?.IsAuthenticated != true)
        {
            return CommitIdentity.Anonymous;
        }

        var id = user.FindFirstValue(ClaimTypes.NameIdentifier)
            ?? user.FindFirstValue("sub")
            ?? user.Identity.Name;
        if (string.IsNullOrEmpty(id))
        {
            return CommitIdentity.Anonymous;
        }

        var name = user.FindFirstValue("name") ?? user.Identity.Name ?? id;
        var email = user.FindFirstValue("email") ?? user.FindFirstValue(ClaimTypes.Email);
        return new CommitIdentity(id, name, email);
    }
}
