using MediatR;
using Selravo.Core.Domain.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.Query.Execution;
using Selravo.Historian.Application.Data;
using Selravo.Historian.Application.Tags;
using Selravo.Historian.Domain.API;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;
using Selravo.Storage;

namespace Selravo.Historian.App;

/// <summary>
/// Tag Browser endpoints. Reads (<c>/datasets/{name}/tags</c>, <c>/tags/filter-help</c>,
/// <c>/datasets/{name}/tags/{tag}/data</c>) run MediatR queries and carry the <c>UiAccess</c>
/// policy when auth is enabled. The batch update and batch delete writes are scoped to the route
/// dataset and require the <c>pulse:administrator</c> role when auth is enabled.
/// </summary>
public static class TagAppEndpoints
{
    /// <summary>
    /// Registers the tag-browser routes on the dataset-scoped endpoint group. With auth enabled
    /// the read routes carry the <c>UiAccess</c> policy. Routes are <c>ExcludeFromDescription</c>.
    /// </summary>
    public static RouteGroupBuilder MapTagEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        RouteHandlerBuilder tags = group.MapGet("/datasets/{name}/tags",
                static async (string name, [FromQuery] string? filter,
                              [FromServices] ISender sender,
                              [FromServices] IQueryFilter<TagInfo> queryFilter,
                              CancellationToken cancellationToken) =>
                {
                    // Validate the client filter's syntax up front so a malformed one is answered with
                    // its own error message (an empty/absent filter is "no filter" — valid, and the
                    // query then returns every tag).
                    if (!string.IsNullOrWhiteSpace(filter) && !queryFilter.TryValidate(filter!, out string? filterError))
                        return Results.BadRequest(filterError);

                    Result<Dictionary<string, List<Tag>>> result = await sender.Send(
                        new GetTagsQuery(name, filter, Contains: null),
                        cancellationToken);

                    // Every failed query is reported as 404, whatever kind of error it was.
                    return result.IsSuccess
                        ? Results.Ok(TagCatalogMapper.Map(result.Value))
                        : Results.NotFound(result.Error);
                })
            .ExcludeFromDescription();

        if (authEnabled)
            tags.RequireAuthorization("UiAccess");

        // All four routes are added to the same group, so they share the group's prefix and
        // conventions.
        MapTagDataEndpoints(group, authEnabled);
        MapTagBatchUpdateEndpoint(group, authEnabled);
        MapTagBatchDeleteEndpoint(group, authEnabled);
        MapTagFilterHelpEndpoint(group, authEnabled);
        return group;
    }

    public static RouteGroupBuilder MapTagFilterHelpEndpoint(RouteGroupBuilder group, bool authEnabled)
    {
        RouteHandlerBuilder filterHelp = group.MapGet("/tags/filter-help",
                static ([FromServices] IQueryFilter<TagInfo> queryFilter) =>
                    Results.Text(queryFilter.Metadata.GetFilterHelp()))
            .ExcludeFromDescription();

        if (authEnabled)
            filterHelp.RequireAuthorization("UiAccess");

        return group;
    }

    public static RouteGroupBuilder MapTagBatchUpdateEndpoint(RouteGroupBuilder group, bool authEnabled)
    {
        // Authorization is checked inside the handler rather than by a policy, so an
        // unauthenticated caller still has its body bound before it gets 401 or 403.
        group.MapPost("/datasets/{name}/tags/batch-update",
                async (string name, TagBatchUpdateRequest request, [FromServices] ISender sender,
                       HttpContext ctx, CancellationToken cancellationToken) =>
                {
                    IResult? denied = RequireAdmin(ctx, authEnabled);
                    if (denied is not null)
                        return denied;

                    List<string> tagnames = request.Tagnames ?? [];
                    if (tagnames.Count == 0)
                        return Results.BadRequest(TagAppErrors.NoTagsSpecified());

                    // Read the full inventory once: each target tag must exist and not be a System
                    // tag.
                    Result<Dictionary<string, List<Tag>>> tagsResult = await sender.Send(
                        new GetTagsQuery(name, null, null),
                        cancellationToken);
                    if (!tagsResult.IsSuccess)
                        return tagsResult.Error.ToHttpResult();

                    // Ordinal comparison makes tag lookup case-sensitive, so a requested name must
                    // match the inventory's spelling exactly. A name present in both buckets keeps
                    // whichever bucket was enumerated last.
                    Dictionary<string, (Tag Tag, bool IsSystem)> byName = new(StringComparer.Ordinal);
                    foreach ((string bucket, List<Tag> bucketTags) in tagsResult.Value)
                    {
                        // A tag counts as System only by the bucket it sits in; the bucket name
                        // match ignores case, unlike the tag name match.
                        bool isSystem = string.Equals(bucket, "System", StringComparison.OrdinalIgnoreCase);
                        foreach (Tag tag in bucketTags)
                            byName[tag.Name] = (tag, isSystem);
                    }

                    // Every requested name is validated before any update is sent, so a missing or
                    // System tag rejects the whole batch with nothing written. Duplicate names are
                    // kept and updated once per occurrence.
                    var targets = new List<Tag>(tagnames.Count);
                    foreach (string requested in tagnames)
                    {
                        if (!byName.TryGetValue(requested, out (Tag Tag, bool IsSystem) entry))
                            return DatasetErrors.TagNotFound(requested).ToHttpResult();
                        if (entry.IsSystem)
                            return Results.BadRequest(TagAppErrors.SystemTagNotEditable(requested));
                        targets.Add(entry.Tag);
                    }

                    // Per-tag errors are not collected: the first failure is returned and
                    // already-applied updates remain applied.
                    foreach (Tag current in targets)
                    {
                        // The same field set is merged onto each target separately, so every tag
                        // keeps its own values for the fields the request leaves null.
                        Tag updated = MergeTag(current, request.Fields);
                        Result updateResult = await sender.Send(
                            new UpdateTagCommand(name, current.Name, updated),
                            cancellationToken);
                        if (!updateResult.IsSuccess)
                            return updateResult.Error.ToHttpResult();
                    }

                    return Results.Ok();
                })
            .ExcludeFromDescription();

        return group;
    }

    public static RouteGroupBuilder MapTagBatchDeleteEndpoint(RouteGroupBuilder group, bool authEnabled)
    {
        group.MapPost("/datasets/{name}/tags/batch-delete",
                async (string name, TagBatchDeleteRequest request, [FromServices] ISender sender,
                       HttpContext ctx, CancellationToken cancellationToken) =>
                {
                    IResult? denied = RequireAdmin(ctx, authEnabled);
                    if (denied is not null)
                        return denied;

                    List<string> tagnames = request.Tagnames ?? [];
                    if (tagnames.Count == 0)
                        return Results.BadRequest(TagAppErrors.NoTagsSpecified());

                    // Read the full inventory once: each target tag must exist and not be a System
                    // tag; all checks run before any deletion.
                    Result<Dictionary<string, List<Tag>>> tagsResult = await sender.Send(
                        new GetTagsQuery(name, null, null),
                        cancellationToken);
                    if (!tagsResult.IsSuccess)
                        return tagsResult.Error.ToHttpResult();

                    // Only the System flag is needed here, since deletion goes by name and never
                    // reads the tag itself. Names match case-sensitively, as in the update path.
                    var byName = new Dictionary<string, bool>(StringComparer.Ordinal);
                    foreach ((string bucket, List<Tag> bucketTags) in tagsResult.Value)
                    {
                        bool isSystem = string.Equals(bucket, "System", StringComparison.OrdinalIgnoreCase);
                        foreach (Tag tag in bucketTags)
                            byName[tag.Name] = isSystem;
                    }

                    // Duplicates pass validation and are handed on to the remove command as sent.
                    foreach (string requested in tagnames)
                    {
                        if (!byName.TryGetValue(requested, out bool isSystem))
                            return DatasetErrors.TagNotFound(requested).ToHttpResult();
                        if (isSystem)
                            return Results.BadRequest(TagAppErrors.SystemTagNotDeletable(requested));
                    }

                    // All names go in one command, so whether a failure leaves some tags removed
                    // depends on that command, not on this loop.
                    Result removeResult = await sender.Send(
                        new RemoveTagsCommand(name, tagnames),
                        cancellationToken);
                    return removeResult.IsSuccess
                        ? Results.Ok()
                        : removeResult.Error.ToHttpResult();
                })
            .ExcludeFromDescription();

        return group;
    }

    /// <summary>
    /// Merges the user's changed fields onto a tag. Absent fields (<c>null</c>) keep the tag's
    /// current value; <c>Name</c>/<c>Last</c> are never user-editable.
    /// </summary>
    private static Tag MergeTag(Tag original, TagFieldsInput fields)
    {
        // A body that sends null for Fields must keep every current value rather than throw on
        // member access.
        fields ??= new TagFieldsInput();
        return new Tag
        {
            Name = original.Name,
            Description = fields.Description ?? original.Description,
            Format = fields.Format ?? original.Format,
            DataType = fields.DataType ?? original.DataType,
            UOM = fields.Uom ?? original.UOM,
            Fields = fields.Fields ?? original.Fields,
            Last = original.Last
        };
    }

    /// <summary>
    /// Tag management requires the administrator role: 401 when unauthenticated and 403 for a
    /// wrong role; with auth disabled the request passes through. <c>null</c> when the caller
    /// is authorized to proceed.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled)
            return null;

        // A null Identity is treated as unauthenticated, so it gets 401, never 403.
        if (ctx.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();

        // A plain 403 status code is returned here rather than Results.Forbid, so no
        // authentication scheme is challenged.
        if (!ctx.User.IsInRole("pulse:administrator"))
            return Results.StatusCode(StatusCodes.Status403Forbidden);

        return null;
    }

    public static RouteGroupBuilder MapTagDataEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // With auth enabled tag data carries the UiAccess policy.
        RouteHandlerBuilder data = group.MapGet("/datasets/{name}/tags/{tag}/data",
                static async (string name, string tag,
                              [FromQuery] DateTime? start, [FromQuery] DateTime? end,
                              [FromQuery] string? relativeStart, [FromQuery] string? relativeEnd,
                              [FromServices] ISender sender,
                              CancellationToken cancellationToken) =>
                {
                    // {tag} is percent-encoded; decode once. The decoded name flows into the
                    // query as-is.
                    string tagName = Uri.UnescapeDataString(tag);

                    // A relative request uses the relative bounds and carries NO explicit
                    // times; otherwise the explicit (possibly null) start/end are passed on.
                    bool relative = relativeStart is not null || relativeEnd is not null;
                    // Once either relative bound is present, the explicit start and end are
                    // dropped even if also supplied. For example, relativeStart with start and end
                    // yields only the relative window.
                    GetTVQsQuery dataQuery = relative
                        ? new GetTVQsQuery(name, [tagName], null, null, null, null,
                                           relativeStart, relativeEnd)
                        : new GetTVQsQuery(name, [tagName], start, end, null, null,
                                           null, null);

                    Result<TVQsResponse> result = await sender.Send(dataQuery, cancellationToken);

                    // Any failed query, including a validation failure, is answered with 404 here,
                    // unlike the write routes, which map the error type.
                    return result.IsSuccess
                        ? Results.Ok(TvqDataMapper.Map(tagName, result.Value))
                        : Results.NotFound(result.Error);
                })
            .ExcludeFromDescription();

        if (authEnabled)
            data.RequireAuthorization("UiAccess");

        return group;
    }
}

/// <summary>
/// Application-local problems answered with status 400.
/// </summary>
public static class TagAppErrors
{
    public static Error SystemTagNotEditable(string tag) => new(
        "Error.SystemTagNotEditable",
        $"Tag '{tag}' is a System tag and cannot be edited.",
        ErrorType.Validation);

    public static Error SystemTagNotDeletable(string tag) => new(
        "Error.SystemTagNotDeletable",
        $"Tag '{tag}' is a System tag and cannot be deleted.",
        ErrorType.Validation);

    /// <summary>
    /// The delete route uses this error too, so its message mentions update even on delete.
    /// </summary>
    public static Error NoTagsSpecified() => new(
        "Error.NoTagsSpecified",
        "No tags were specified to update.",
        ErrorType.Validation);
}
