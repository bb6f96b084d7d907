/*
 * Maps the branch routes under one authenticated route group and turns each request into a MediatR
 * command or query. A successful result becomes a 200, 201 or 204 response, and any failure goes
 * through the error's ToHttpResult conversion. Handlers that take a branch name from the path
 * re-derive it with DecodeRouteValue, so a name containing an encoded slash reaches the command as
 * a single decoded value. Merge also passes the commit author resolved from the request. The
 * handlers share no state and need no particular call order.
 */
namespace Selravo.Atlas.Presentation.API.Endpoints;

using System.ComponentModel.DataAnnotations;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.Git;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;

/// <summary>
/// V1 branch lifecycle endpoints (git-backed). A merge records the commit author resolved
/// by <see cref="WriteAuthorResolver"/>.
/// </summary>
public static class V1BranchEndpoints
{
    /// <summary>Registers the <c>/api/v1/branches</c> routes (auth applied to the group).</summary>
    public static void MapV1BranchEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        // The group name "v1" and the authentication requirement set here apply to every route
        // mapped on the group below, so none of the individual routes repeats them.
        var group = app.MapGroup("/api/v1/branches")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        group.MapGet("/", ListBranches)
            .WithName("V1GetBranches")
            .Produces<IReadOnlyList<GitBranchInfo>>()
            .WithSummary("List all branches")
            .WithTags("Git / Branches");

        // Creation answers 201 with a Location pointing at the item route, whose single
        // {branchName} segment is shared by the routes mapped after it.
        group.MapPost("/", CreateBranch)
            .WithName("V1CreateBranch")
            .Produces<V1NameResponse>(201)
            .ProducesProblem(400)
            .ProducesProblem(409)
            .WithSummary("Create a new branch")
            .WithTags("Git / Branches");

        // {branchName} matches one path segment, so a branch name containing "/" must arrive
        // encoded as %2F to reach these routes.
        group.MapDelete("/{branchName}", DeleteBranch)
            .WithName("V1DeleteBranch")
            .Produces(204)
            .ProducesProblem(403)
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithSummary("Delete a branch")
            .WithTags("Git / Branches");

        group.MapPatch("/{branchName}", RenameBranch)
            .WithName("V1RenameBranch")
            .Produces<V1NameResponse>()
            .ProducesProblem(400)
            .ProducesProblem(403)
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithSummary("Rename a branch (rejects the default branch)")
            .WithTags("Git / Branches");

        group.MapGet("/{branchName}/commits", GetBranchCommits)
            .WithName("V1GetBranchCommits")
            .Produces<V1CommitsPage>()
            .ProducesProblem(404)
            .WithSummary("Get cursor-paged commit history for a branch")
            .WithTags("Git / Commits");

        group.MapGet("/{branchName}/compare", CompareBranches)
            .WithName("V1CompareBranches")
            .Produces<GitCompareResult>()
            .ProducesProblem(404)
            .WithSummary("Compare two branches: ahead/behind counts and changed files")
            .WithTags("Git / Branches");

        group.MapPost("/{branchName}/merge", MergeBranch)
            .WithName("V1MergeBranch")
            .Produces<GitMergeResult>()
            .ProducesProblem(400)
            .ProducesProblem(404)
            .WithSummary("Merge a branch into a target branch")
            .WithTags("Git / Branches");
    }

    // --- handlers ---

    private static async Task<IResult> ListBranches(
        ISender sender,
        CancellationToken ct)
    {
        // The query takes no arguments, and the success value is returned unchanged as the
        // response body.
        var result = await sender.Send(new GetGitBranchesQuery(), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> CreateBranch(
        [FromBody] V1CreateBranchRequest request,
        ISender sender,
        CancellationToken ct)
    {
        var result = await sender.Send(
            new CreateGitBranchCommand(request.Name, request.From),
            ct);

        // The returned name is escaped before it goes into the Location URL, so "feature/x"
        // becomes /api/v1/branches/feature%2Fx, which DecodeRouteValue turns back into "feature/x"
        // on a later request.
        return result.IsSuccess
            ? Results.Created($"/api/v1/branches/{Uri.EscapeDataString(result.Value)}", new V1NameResponse(result.Value))
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> DeleteBranch(
        string branchName,
        [FromQuery] bool? force,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // The framework-bound branchName may still hold %2F, so the value sent to the command
        // comes from the raw request segment when that can be found.
        var name = context.DecodeRouteValue(nameof(branchName), branchName);
        var result = await sender.Send(
            new DeleteGitBranchCommand(name, force ?? false),
            ct);

        return result.IsSuccess
            ? Results.NoContent()
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RenameBranch(
        string branchName,
        [FromBody] V1RenameBranchRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // The route segment selects the existing branch, and the body supplies the new name; the
        // response echoes the name returned by the command rather than the requested one.
        var name = context.DecodeRouteValue(nameof(branchName), branchName);
        var result = await sender.Send(
            new RenameGitBranchCommand(name, request.NewName),
            ct);

        return result.IsSuccess
            ? Results.Ok(new V1NameResponse(result.Value))
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetBranchCommits(
        string branchName,
        [FromQuery] int? limit,
        [FromQuery] string? cursor,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        var name = context.DecodeRouteValue(nameof(branchName), branchName);
        // A missing, zero, negative or over-100 limit falls back to 10; an absent query value binds
        // to null here and so takes the default.
        var take = limit is > 0 and <= 100 ? limit.Value : 10;
        // The cursor string is forwarded as given, and this handler neither parses nor validates
        // it.
        var result = await sender.Send(
            new GetBranchCommitsQuery(name, take, cursor),
            ct);

        // Each commit is projected to V1CommitSummary, and NextCursor is passed through so that a
        // client can send it back as the cursor query value to get the following page.
        return result.IsSuccess
            ? Results.Ok(new V1CommitsPage(
                result.Value.Commits.Select(c => new V1CommitSummary(
                    c.Hash,
                    c.Message,
                    c.Author,
                    c.Date)).ToList(),
                result.Value.NextCursor))
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> CompareBranches(
        string branchName,
        [FromQuery] string @base,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        var name = context.DecodeRouteValue(nameof(branchName), branchName);
        // The argument order matters: the base query value goes first and the route branch second.
        // Because @base is a non-nullable string, minimal API binding rejects a request that omits
        // it before this handler runs.
        var result = await sender.Send(
            new GetBranchCompareQuery(@base, name),
            ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> MergeBranch(
        string branchName,
        [FromBody] V1MergeBranchRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        var name = context.DecodeRouteValue(nameof(branchName), branchName);
        // The route branch is the source and request.Target is the branch it is merged into, and
        // the author is resolved from this request's context.
        var result = await sender.Send(
            new MergeGitBranchCommand(name, request.Target, WriteAuthorResolver.ResolveWriteAuthor(context)),
            ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }
}

/// <summary>Body for creating a branch.</summary>
public record V1CreateBranchRequest(string Name, string From);

/// <summary>Body for merging a branch.</summary>
public record V1MergeBranchRequest(string Target);
