/*
 * Serves two read-only GET routes under /app/commits: one lists the files a commit changed and one
 * returns a single file's diff, and both are hidden from the API description.
 * MapAppCommitEndpoints reads the auth switch from configuration, creates the group and passes it
 * to MapCommitEndpoints, which attaches the routes. Each handler unescapes the sha route value and
 * sends a query through ISender. It maps success to 200 with the value and failure through
 * ToHttpResult.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using MediatR;
using Selravo.Atlas.Application.Git;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Auth;

namespace Selravo.Atlas.Presentation.App;

public static class AppCommitEndpoints
{
    /// <summary>
    /// The "UiAccess" policy is attached only when auth is enabled, so with auth off both routes
    /// are open.
    /// </summary>
    public static RouteGroupBuilder MapCommitEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var files = group.MapGet("/{sha}/files", GetCommitChangedFiles)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            files.RequireAuthorization("UiAccess");
        }

        var diff = group.MapGet("/{sha}/diff", GetCommitFileDiff)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            diff.RequireAuthorization("UiAccess");
        }

        return group;
    }

    private static async Task<IResult> GetCommitChangedFiles(
        string sha,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        // The route value can still hold percent-encoded sequences, so it is unescaped before
        // querying; "a%2Fb" becomes "a/b".
        var decoded = Uri.UnescapeDataString(sha);
        var result = await sender.Send(new GetCommitChangedFilesQuery(decoded), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetCommitFileDiff(
        string sha,
        [FromQuery] string path,
        [FromQuery] string @base,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        var decoded = Uri.UnescapeDataString(sha);
        // Only sha is unescaped here; path and base are passed on exactly as the query string
        // binding produced them.
        var result = await sender.Send(new GetCommitFileDiffQuery(decoded, path, @base), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    public static IEndpointRouteBuilder MapAppCommitEndpoints(
        this IEndpointRouteBuilder app,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        bool authEnabled = Selravo.Atlas.Auth.AuthExtensions.IsAuthEnabled(configuration);

        var group = app.MapGroup("/app/commits");
        // The group is configured in place, so the returned builder is ignored and app is returned
        // for chaining.
        MapCommitEndpoints(group, authEnabled);

        return app;
    }
}
