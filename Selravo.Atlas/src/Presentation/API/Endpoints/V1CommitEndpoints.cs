using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.Git;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>
///     Commit read endpoints under <c>/api/v1/commits/{sha}</c>: the files a commit changed and the
///     diff of one file.
/// </summary>
public static class V1CommitEndpoints
{
    public static void MapV1CommitEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var group = app.MapGroup("/api/v1/commits")
            .WithGroupName("v1")
            .WithTags("Commits")
            .RequireAtlasApiAuth(configuration);

        group.MapGet("/{sha}/files", GetCommitChangedFiles)
            .WithName("V1GetCommitChangedFiles")
            .WithSummary("List the files a commit changed")
            .Produces<IReadOnlyList<CommitChangedFile>>()
            .ProducesProblem(404);

        group.MapGet("/{sha}/diff", GetCommitFileDiff)
            .WithName("V1GetCommitFileDiff")
            .WithSummary("Diff of one file of a commit against a base")
            .Produces<CommitFileDiff>()
            .ProducesProblem(400).ProducesProblem(404);
    }

    private static async Task<IResult> GetCommitChangedFiles(string sha, ISender sender, CancellationToken ct)
    {
        // Unescaped by hand, because a route value keeps an escaped slash (%2F) encoded.
        var result = await sender.Send(new GetCommitChangedFilesQuery(Uri.UnescapeDataString(sha)), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    /// <summary>
    /// path and base are non-nullable query parameters, so a request missing either one fails
    /// binding with 400 before the handler runs.
    /// </summary>
    private static async Task<IResult> GetCommitFileDiff(string sha, [FromQuery] string path, [FromQuery] string @base,
        ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetCommitFileDiffQuery(Uri.UnescapeDataString(sha), path, @base), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }
}
