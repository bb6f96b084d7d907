/*
 * Maps the /app/branches route group, turning each HTTP call into a MediatR command or query and
 * rendering the returned result as an HTTP response. Reads (list, commit log, compare) get the
 * UiAccess policy only when auth is enabled. Writes (create, delete, rename, merge) are marked
 * AllowAnonymous and instead call AppAuthGate.RequireAdmin inside the handler. Every handler turns
 * a failed result into a response through ToHttpResult. MapAppBranchEndpoints reads the auth flag
 * once and hands it to MapBranchEndpoints.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.Git;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Endpoints;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// A15 /app/branches branch-management endpoints — list/create/rename/delete/merge branches,
/// commit log, and compare — all over Git-for-data. UI-gated reads, admin-only writes.
/// </summary>
public static class AppBranchEndpoints
{
    /// <summary>
    /// Takes an existing group rather than creating one. The authEnabled flag decides whether reads
    /// carry the UiAccess policy, and it is also what each write handler passes to RequireAdmin.
    /// </summary>
    public static RouteGroupBuilder MapBranchEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var list = group.MapGet("/", ListBranches)
            .ExcludeFromDescription();
        // With auth off no policy is attached, and listing branches needs no authentication.
        if (authEnabled) list.RequireAuthorization("UiAccess");

        group.MapPost("/", async (V1CreateBranchRequest request, ISender sender, HttpContext ctx, CancellationToken ct) =>
        {
            // Because the write is AllowAnonymous, this check is its only gate. A non-null result
            // is returned as the response and the command is never sent.
            var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
            if (denied is not null) return denied;
            var result = await sender.Send(
                new CreateGitBranchCommand(request.Name, request.From), ct);
            // The Location header escapes the new name, so a branch called feature/x yields
            // /app/branches/feature%2Fx instead of an extra path segment.
            return result.IsSuccess
                ? Results.Created($"/app/branches/{Uri.EscapeDataString(result.Value)}", new { name = result.Value })
                : result.Error.ToHttpResult();
        })
            .ExcludeFromDescription()
            .AllowAnonymous();

        // force is false when the query string omits it, and it is passed unchanged to the delete
        // command.
        group.MapDelete("/{branchName}", async (string branchName, ISender sender, HttpContext ctx, CancellationToken ct, [FromQuery] bool force = false) =>
        {
            var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
            if (denied is not null) return denied;
            // The bound route value is replaced by the decoder's result before it reaches the
            // command. The same step comes before the command in every handler that takes
            // branchName.
            branchName = RouteSegmentDecoder.DecodeRouteValue(ctx, "branchName", branchName);
            var result = await sender.Send(new DeleteGitBranchCommand(branchName, force), ct);
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        })
            .ExcludeFromDescription()
            .AllowAnonymous();

        group.MapPatch("/{branchName}", async (string branchName, V1RenameBranchRequest request, ISender sender, HttpContext ctx, CancellationToken ct) =>
        {
            var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
            if (denied is not null) return denied;
            branchName = RouteSegmentDecoder.DecodeRouteValue(ctx, "branchName", branchName);
            var result = await sender.Send(new RenameGitBranchCommand(branchName, request.NewName), ct);
            // The success body holds the name the command returned, not the requested NewName.
            return result.IsSuccess ? Results.Ok(new { name = result.Value }) : result.Error.ToHttpResult();
        })
            .ExcludeFromDescription()
            .AllowAnonymous();

        var commits = group.MapGet("/{branchName}/commits", async (string branchName, [FromQuery] int? limit, [FromQuery] string? cursor, HttpContext ctx, ISender sender, CancellationToken ct) =>
        {
            branchName = RouteSegmentDecoder.DecodeRouteValue(ctx, "branchName", branchName);
            // A missing, zero, negative or above-100 limit falls back to 10: limit=50 gives 50,
            // while limit=250 gives 10, and so does no limit, because a null limit makes the
            // comparison false.
            var l = limit > 0 && limit <= 100 ? limit.Value : 10;
            var result = await sender.Send(new GetBranchCommitsQuery(branchName, l, cursor), ct);
            // Commits are projected to a fixed lower-case shape, and nextCursor is echoed so the
            // caller can pass it back as ?cursor= for the following page.
            return result.IsSuccess
                ? Results.Ok(new
                {
                    commits = result.Value.Commits.Select(c => new
                    {
                        hash = c.Hash,
                        message = c.Message,
                        author = c.Author,
                        date = c.Date,
                    }),
                    nextCursor = result.Value.NextCursor,
                })
                : result.Error.ToHttpResult();
        })
            .ExcludeFromDescription();
        if (authEnabled) commits.RequireAuthorization("UiAccess");

        var compare = group.MapGet("/{branchName}/compare", async (string branchName, [FromQuery(Name = "base")] string? @base, HttpContext ctx, ISender sender, CancellationToken ct) =>
        {
            branchName = RouteSegmentDecoder.DecodeRouteValue(ctx, "branchName", branchName);
            // A missing base query value is passed on as null. The query receives base first and
            // the route branch second.
            var result = await sender.Send(new GetBranchCompareQuery(@base, branchName), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .ExcludeFromDescription();
        if (authEnabled) compare.RequireAuthorization("UiAccess");

        group.MapPost("/{branchName}/merge", async (string branchName, V1MergeBranchRequest request, ISender sender, HttpContext ctx, CancellationToken ct) =>
        {
            var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
            if (denied is not null) return denied;
            branchName = RouteSegmentDecoder.DecodeRouteValue(ctx, "branchName", branchName);
            // The merge author is resolved from the request context. The body supplies only
            // Target.
            var result = await sender.Send(
                new MergeGitBranchCommand(branchName, request.Target, WriteAuthorResolver.ResolveWriteAuthor(ctx)), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        })
            .ExcludeFromDescription()
            .AllowAnonymous();

        return group;
    }

    /// <summary>
    /// Takes no input. Query success is returned as 200 with the value serialized as is, and
    /// failure goes through ToHttpResult.
    /// </summary>
    private static async Task<IResult> ListBranches([FromServices] ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetGitBranchesQuery(), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    public static IEndpointRouteBuilder MapAppBranchEndpoints(
        this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The flag is read when the endpoints are mapped, so which endpoints are gated is fixed at
        // that point.
        var authEnabled = configuration.IsAuthEnabled();
        MapBranchEndpoints(app.MapGroup("/app/branches"), authEnabled);
        return app;
    }
}
