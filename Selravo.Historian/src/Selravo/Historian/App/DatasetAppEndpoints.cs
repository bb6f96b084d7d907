/*
 * Registers the dataset HTTP routes on a route group, where each handler turns the request into a
 * MediatR query or command sent through ISender and maps the returned Result to an HTTP response.
 * The two read routes get the "UiAccess" policy only when auth is enabled. The create, update and
 * delete routes check the administrator role inside the handler through RequireAdmin. The overview
 * route combines three sends: the dataset, its tags, and the last hour of samples for the tags in
 * the "System" group. DatasetCatalogMapper flattens each Dataset into a catalog row for the list
 * route.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Application.Data;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Application.Tags;
using Selravo.Historian.Domain.API;
using Selravo.Historian.Shared;

namespace Selravo.Historian.App;

public static class DatasetAppEndpoints
{
    /// <summary>Window ago expression used to fetch the most-recent sample on each tag for the
    /// dataset overview surface.</summary>
    private const string RecentSamplesWindow = "-1h";

    /// <summary>
    /// Returns the same group it was given so calls can be chained, and hides every route here from
    /// the API description.
    /// </summary>
    public static RouteGroupBuilder MapDatasetEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        RouteHandlerBuilder listDatasets = group.MapGet("/datasets", async (
                [FromServices] ISender sender,
                CancellationToken cancellationToken) =>
            {
                Result<List<Dataset>> result = await sender.Send(new GetDatasetsQuery(), cancellationToken);

                // Any failure of the list query becomes a 404 carrying the error, whereas the
                // write routes let ToHttpResult choose the status code.
                return result.IsSuccess
                    ? Results.Ok(result.Value.Select(DatasetCatalogMapper.Map).ToList())
                    : Results.NotFound(result.Error);
            })
            .ExcludeFromDescription();
        // With auth disabled no policy is attached, so this route is open to anonymous callers.
        if (authEnabled)
            listDatasets.RequireAuthorization("UiAccess");

        RouteHandlerBuilder datasetOverview = group.MapGet("/datasets/{name}/overview", async (
                string name,
                [FromServices] ISender sender,
                CancellationToken cancellationToken) =>
            {
                Result<Dataset> result = await sender.Send(new GetDatasetQuery(name), cancellationToken);
                if (!result.IsSuccess)
                    return Results.NotFound(result.Error);

                // A failed tag lookup does not fail the overview. The tags become null, the sample
                // fetch returns null, and the mapper receives nulls for both.
                Result<Dictionary<string, List<Tag>>> tagsResult = await sender.Send(new GetTagsQuery(name, null, null), cancellationToken);
                Dictionary<string, List<Tag>>? tags = tagsResult.IsSuccess ? tagsResult.Value : null;
                IReadOnlyDictionary<string, IReadOnlyList<TVQ>>? recentTags = await FetchRecentSamplesAsync(
                    sender, name, tags, cancellationToken);

                return Results.Ok(DatasetOverviewMapper.Map(result.Value, tags, recentTags));
            })
            .ExcludeFromDescription();
        if (authEnabled)
            datasetOverview.RequireAuthorization("UiAccess");

        group.MapPost("/datasets", async (
                DatasetMutationRequest request,
                [FromServices] ISender sender,
                HttpContext ctx,
                CancellationToken cancellationToken) =>
            {
                // This check runs before the command is sent, so a denied caller never reaches the
                // mediator.
                IResult? denied = RequireAdmin(ctx, authEnabled);
                if (denied is not null) return denied;

                // A missing Name is passed on as an empty string rather than rejected at this
                // layer.
                var result = await sender.Send(new AddDatasetCommand(request.ToPatch(request.Name ?? string.Empty)), cancellationToken);
                return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
            })
            .ExcludeFromDescription();

        group.MapPut("/datasets/{name}", async (
                string name,
                DatasetMutationRequest request,
                [FromServices] ISender sender,
                HttpContext ctx,
                CancellationToken cancellationToken) =>
            {
                IResult? denied = RequireAdmin(ctx, authEnabled);
                if (denied is not null) return denied;

                // The dataset being updated is identified by the route name, which is also the
                // name handed to ToPatch.
                var result = await sender.Send(new UpdateDatasetCommand(name, request.ToPatch(name)), cancellationToken);
                return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
            })
            .ExcludeFromDescription();

        group.MapDelete("/datasets/{name}", async (
                string name,
                [FromServices] ISender sender,
                HttpContext ctx,
                CancellationToken cancellationToken) =>
            {
                IResult? denied = RequireAdmin(ctx, authEnabled);
                if (denied is not null) return denied;

                var result = await sender.Send(new DeleteDatasetCommand(name), cancellationToken);
                return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
            })
            .ExcludeFromDescription();

        return group;
    }

    /// <summary>
    /// Null means the caller may proceed. The authentication check comes first, so an anonymous
    /// caller gets 401 instead of 403, and with auth disabled the method always returns null.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled) return null;
        if (ctx.User.Identity?.IsAuthenticated != true) return Results.Unauthorized();
        if (!ctx.User.IsInRole("pulse:administrator")) return Results.StatusCode(StatusCodes.Status403Forbidden);
        return null;
    }

    /// <summary>
    /// Issues a windowed TVQ query (last hour) and indexes the samples per tag by
    /// fully-qualified path name. Returns null when the dataset has no system tags or the
    /// query returns no data.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, IReadOnlyList<TVQ>>?> FetchRecentSamplesAsync(
        ISender sender,
        string dataset,
        IReadOnlyDictionary<string, List<Tag>>? tags,
        CancellationToken cancellationToken)
    {
        // A null map, no "System" key, or a null or empty list all return before any query is
        // sent.
        if (tags is null || !tags.TryGetValue("System", out List<Tag>? systemTags) || systemTags is null || systemTags.Count == 0)
            return null;

        string[] tagNames = systemTags.Select(t => t.Name).ToArray();
        // Start and End are left null, so the window is given only by the relative "-1h" start.
        Result<TVQsResponse> result = await sender.Send(new GetTVQsQuery(
            Dataset: dataset,
            Tagnames: tagNames,
            Start: null,
            End: null,
            RelativeStart: RecentSamplesWindow), cancellationToken);

        if (!result.IsSuccess || result.Value.Tags is null)
            return null;

        Dictionary<string, IReadOnlyList<TVQ>> map = new();
        // If two envelopes share a tag name, the later one overwrites the earlier. A tag with null
        // Data still gets an entry with an empty list.
        foreach (TagDataEnvelope envelope in result.Value.Tags)
            map[envelope.TagInfo.Name] = envelope.Data ?? [];

        return map;
    }
}

/// <summary>
/// Copies the fields one to one, except that dataset.Count becomes TagCount.
/// </summary>
public static class DatasetCatalogMapper
{
    public static DatasetCatalogRow Map(Dataset dataset)
    {
        return new DatasetCatalogRow(
            Name: dataset.Name,
            PurgeAge: dataset.PurgeAge,
            PurgeSize: dataset.PurgeSize,
            LateDataTolerance: dataset.LateDataTolerance,
            LateDataAge: dataset.LateDataAge,
            Size: dataset.Size,
            TagCount: dataset.Count,
            Age: dataset.Age);
    }
}
