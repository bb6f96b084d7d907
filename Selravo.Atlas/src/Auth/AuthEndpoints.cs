/*
 * Registers two anonymous GET endpoints that render the shared error page for sign-in problems.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.Host.Errors;

namespace Selravo.Atlas.Auth;

/// <summary>
/// Authentication helper endpoints outside of the account/OIDC flow.
/// </summary>
public static class AuthEndpoints
{
    public static IEndpointRouteBuilder Map(this IEndpointRouteBuilder builder)
    {
        // Access denied
        builder.MapGet("/auth/access-denied", () =>
        {
            // The page is labelled 403, while the HTTP response itself is sent with status 200.
            return SelravoErrorPageResults.Page(
                status: StatusCodes.Status403Forbidden,
                detail: "You are signed in, but your account is not permitted to open this page.",
                statusCode: StatusCodes.Status200OK);
        })
        .AllowAnonymous();

        // Generic error
        builder.MapGet("/auth/error", ([FromQuery] string? message) =>
        {
            return SelravoErrorPageResults.Page(
                status: StatusCodes.Status401Unauthorized,
                detail: message ?? "An unknown error occurred while signing in.",
                statusCode: StatusCodes.Status200OK);
        })
        .AllowAnonymous();

        // Returns the builder so calls can be chained.
        return builder;
    }
}
