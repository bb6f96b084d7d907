/*
 * Returns null to let a request through, or a 401 or 403 result to send instead when auth is
 * enabled.
 */
using Microsoft.AspNetCore.Http;

namespace Selravo.Atlas.Presentation.App;

/// <summary>Authorization gate for administrator-only endpoints when auth is enabled.</summary>
public static class AppAuthGate
{
    public static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        // With auth off, every caller passes.
        if(!authEnabled)return null;
        if(ctx.User.Identity?.IsAuthenticated!=true)return Results.Unauthorized();
        if(!ctx.User.IsInRole("pulse:administrator"))return Results.StatusCode(StatusCodes.Status403Forbidden);
        return null;
    }
}
