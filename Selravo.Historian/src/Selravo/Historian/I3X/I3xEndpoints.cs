/*
 * Exposes the historian over the I3X REST surface under /i3x/v1. It covers server info, browsing
 * datasets, folders and tags as objects, current and historical value reads, and subscriptions
 * delivered by stream or by polling. Data comes through MediatR queries (GetDatasetsQuery,
 * GetTagsQuery, GetTVQsQuery), and subscription state lives in the injected
 * I3xSubscriptionManager. Most object handlers rebuild the full catalogue with
 * BuildObjectCatalogueWithTagSet on each request. They then sort every requested element Id into a
 * tag, a container (dataset or folder) or an unknown Id. Request-level validation fails the whole
 * call, while bulk handlers report per-Id failures inside the bulk result.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using JsonOptions = Microsoft.AspNetCore.Http.Json.JsonOptions;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Selravo.Historian.Auth;
using Selravo.Core.API.Compression;
using Selravo.Core.API.I3x.Subscriptions;
using Selravo.Historian.Application.Data;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Application.Tags;
using Selravo.Historian.I3X.DTOs;
using Selravo.Historian.Shared;
using Selravo.Core.API.I3x;
using VQT = Selravo.Historian.I3X.DTOs.ValueQualityTimestamp;

namespace Selravo.Historian.I3X;

public static class I3xEndpoints
{
    /// <summary>
    /// Creates the /i3x/v1 route group under the "I3X" CORS policy and registers the four endpoint
    /// families on it. The ApiAccess authorization policy is attached only when auth is enabled in
    /// configuration; otherwise every route in the group is open.
    /// </summary>
    public static IEndpointRouteBuilder MapI3X(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        var i3x = builder.MapGroup("/i3x/v1").RequireCors("I3X");
        // Set on the group, so each child route inherits the requirement unless it opts out, as
        // /info does below.
        if (configuration.IsAuthEnabled())
            i3x.RequireAuthorization("ApiAccess");

        MapInfoEndpoints(i3x, configuration);
        MapExploreEndpoints(i3x, configuration);
        MapQueryEndpoints(i3x, configuration);
        MapSubscriptionEndpoints(i3x, configuration);

        return builder;
    }

    // ==================== Info ====================

    private static void MapInfoEndpoints(RouteGroupBuilder i3x, IConfiguration configuration)
    {
        // AllowAnonymous overrides the group-level ApiAccess requirement, so this route stays
        // reachable without credentials even when auth is enabled.
        i3x.MapGet("/info", GetInfo)
           .AllowAnonymous()
           .WithTags("Info")
           .WithSummary("Server info and capabilities")
           .WithDescription("Returns spec version, server version, and capability flags. May be used as a health check. MUST NOT require authentication (per spec §5.1.3).")
           .Produces<SuccessResponse<ServerInfo>>(200);
    }

    /// <summary>
    /// Returns a fixed capability set: history query and streaming subscriptions are advertised,
    /// and both update flags are false, matching the PUT routes that answer 501.
    /// </summary>
    private static IResult GetInfo([FromServices] IHistorian historian)
    {
        var info = new Selravo.Historian.I3X.DTOs.ServerInfo
        {
            SpecVersion = "1.0",
            ServerVersion = Selravo.Core.Configuration.Migration.ReleaseVersion.Current.ToString(),
            ServerName = historian.Name,
            Capabilities = new ServerCapabilities
            {
                Query = new QueryCapabilities { History = true },
                Update = new UpdateCapabilities { Current = false, History = false },
                Subscribe = new SubscribeCapabilities { Stream = true }
            }
        };

        return I3xResponse.Success(info);
    }

    // ==================== Explore ====================

    private static void MapExploreEndpoints(RouteGroupBuilder i3x, IConfiguration configuration)
    {
        i3x.MapGet("/namespaces", GetNamespaces)
           .WithTags("Explore")
           .WithSummary("List all namespaces")
           .WithDescription("Returns the Selravo Historian namespace.")
           .Produces<SuccessResponse<List<I3xNamespace>>>(200);

        i3x.MapGet("/objecttypes", GetObjectTypes)
           .WithTags("Explore")
           .WithSummary("List all object types")
           .WithDescription("Returns object types: Dataset, Folder, and Tag.")
           .Produces<SuccessResponse<List<ObjectType>>>(200);

        // Lookups by Id are POST routes that take an elementIds body and answer with a bulk
        // response.
        i3x.MapPost("/objecttypes/query", QueryObjectTypes)
           .WithTags("Explore")
           .WithSummary("Query object types by ElementId(s)")
           .Produces<BulkResponse<ObjectType>>(200);

        i3x.MapGet("/relationshiptypes", GetRelationshipTypes)
           .WithTags("Explore")
           .WithSummary("List all relationship types")
           .WithDescription("Returns the HasParent, HasChildren, HasComponent and ComponentOf relationship types.")
           .Produces<SuccessResponse<List<RelationshipType>>>(200);

        i3x.MapPost("/relationshiptypes/query", QueryRelationshipTypes)
           .WithTags("Explore")
           .WithSummary("Query relationship types by ElementId(s)")
           .Produces<BulkResponse<RelationshipType>>(200);

        i3x.MapGet("/objects", GetObjects)
           .WithTags("Explore")
           .WithSummary("List all object instances")
           .WithDescription("Returns Datasets, Folders, and Tags. Filter by typeElementId, namespaceUri, or root=true.")
           .Produces<SuccessResponse<List<ObjectInstance>>>(200);

        i3x.MapPost("/objects/list", QueryObjects)
           .WithTags("Explore")
           .WithSummary("Look up objects by ElementId(s)")
           .Produces<BulkResponse<ObjectInstance>>(200);

        i3x.MapPost("/objects/related", QueryRelatedObjects)
           .WithTags("Explore")
           .WithSummary("Query related objects")
           .Produces<BulkResponse<List<RelatedObjectResult>>>(200);
    }

    /// <summary>
    /// Returns a single namespace; GetObjects treats this same URI as meaning no namespace filter.
    /// </summary>
    private static IResult GetNamespaces()
    {
        var namespaces = new List<I3xNamespace>
        {
            new()
            {
                Uri = I3xHelpers.SelravoNamespace,
                DisplayName = "Selravo Historian"
            }
        };

        return I3xResponse.Success(namespaces);
    }

    private static IResult GetObjectTypes([FromQuery] string? namespaceUri)
    {
        var types = I3xHelpers.GetAllObjectTypes();

        if (!string.IsNullOrEmpty(namespaceUri))
        {
            // namespaceUri is compared by exact, case-sensitive equality; a missing or empty value
            // returns every type.
            types = [.. types.Where(t => t.NamespaceUri == namespaceUri)];
        }

        return I3xResponse.Success(types);
    }

    private static IResult QueryObjectTypes([FromBody] ElementIdRequest request)
    {
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        // The type lookup ignores case, so "tag" and "Tag" resolve to the same entry, unlike the
        // case-sensitive object catalogue used by the object routes.
        var allTypes = I3xHelpers.GetAllObjectTypes()
            .ToDictionary(t => t.ElementId, StringComparer.OrdinalIgnoreCase);

        // The projection follows request order, so a repeated Id produces a repeated result; it is
        // lazy and only runs when the sequence is enumerated.
        var results = request.ElementIds.Select(id =>
        {
            if (allTypes.TryGetValue(id, out var type))
                return I3xResponse.Ok(id, type);
            return I3xResponse.Fail<ObjectType>(id, 404, $"Object type not found: {id}");
        });

        return I3xResponse.Bulk(results);
    }

    private static IResult GetRelationshipTypes([FromQuery] string? namespaceUri)
    {
        var types = I3xHelpers.GetAllRelationshipTypes();

        if (!string.IsNullOrEmpty(namespaceUri))
        {
            types = [.. types.Where(t => t.NamespaceUri == namespaceUri)];
        }

        return I3xResponse.Success(types);
    }

    private static IResult QueryRelationshipTypes([FromBody] ElementIdRequest request)
    {
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        var allTypes = I3xHelpers.GetAllRelationshipTypes()
            .ToDictionary(t => t.ElementId, StringComparer.OrdinalIgnoreCase);

        var results = request.ElementIds.Select(id =>
        {
            if (allTypes.TryGetValue(id, out var type))
                return I3xResponse.Ok(id, type);
            return I3xResponse.Fail<RelationshipType>(id, 404, $"Relationship type not found: {id}");
        });

        return I3xResponse.Bulk(results);
    }

    /// <summary>
    /// Unlike the catalogue helper, a failed dataset query here becomes a 500 for the whole
    /// request. Tags are loaded with one query per dataset, and a dataset whose tag query fails is
    /// left out entirely, with no dataset, folder or tag objects generated for it.
    /// </summary>
    private static async Task<IResult> GetObjects(
        ISender sender,
        [FromQuery] string? typeElementId,
        [FromQuery] string? namespaceUri,
        [FromQuery] bool includeMetadata = false,
        [FromQuery] bool root = false,
        CancellationToken ct = default)
    {
        var datasetsResult = await sender.Send(new GetDatasetsQuery(), ct);
        if (!datasetsResult.IsSuccess)
            return I3xResponse.Error(500, datasetsResult.Error?.Message ?? "Failed to query datasets");

        var datasets = datasetsResult.Value.AsEnumerable();

        // Filter by namespace if specified (namespace = dataset name in historian)
        if (!string.IsNullOrEmpty(namespaceUri) && namespaceUri != I3xHelpers.SelravoNamespace)
        {
            // Any namespace other than the Selravo URI must equal a dataset name exactly; for
            // example, namespaceUri=Plant1 keeps only dataset Plant1, and a value matching no
            // dataset gives an empty list.
            datasets = datasets.Where(d => d.Name == namespaceUri);
        }

        var allObjects = new List<ObjectInstance>();

        foreach (var dataset in datasets)
        {
            // Get tags for this dataset
            var tagsResult = await sender.Send(new GetTagsQuery(dataset.Name), ct);
            if (tagsResult.IsSuccess)
            {
                var tagNames = tagsResult.Value.Values
                    .SelectMany(t => t)
                    .Select(t => t.Name)
                    .ToList();

                // includeMetadata is passed through to object generation; the type and root
                // filters below run only after every dataset has been expanded.
                allObjects.AddRange(I3xHelpers.GenerateObjectsForDataset(dataset.Name, tagNames, includeMetadata));
            }
        }

        // Filter by typeElementId if specified
        if (!string.IsNullOrEmpty(typeElementId))
        {
            allObjects = [.. allObjects.Where(o => o.TypeElementId.Equals(typeElementId, StringComparison.OrdinalIgnoreCase))];
        }

        // Filter by root flag (only objects with no parent)
        if (root)
        {
            // Root means a null ParentId, whatever the object's type.
            allObjects = [.. allObjects.Where(o => o.ParentId is null)];
        }

        return I3xResponse.Success(allObjects);
    }

    /// <summary>
    /// Object Ids are matched against the catalogue dictionary with its default case-sensitive
    /// comparer, unlike the type lookups. Unknown Ids get a per-item 404 whose reason is built from
    /// the known dataset names.
    /// </summary>
    private static async Task<IResult> QueryObjects(
        [FromBody] GetObjectsRequest request,
        ISender sender,
        CancellationToken ct)
    {
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        // Build catalogue of known object ElementIds (datasets + folders + tags)
        var (catalogue, datasetNames, _) = await BuildObjectCatalogueWithTagSet(sender, request.IncludeMetadata, ct);

        var results = request.ElementIds.Select(id =>
        {
            if (catalogue.TryGetValue(id, out var obj))
                return I3xResponse.Ok(id, obj);

            return I3xResponse.Fail<ObjectInstance>(id, 404,
                I3xHelpers.BuildNotFoundReason(id, datasetNames));
        });

        return I3xResponse.Bulk(results);
    }

    /// <summary>
    /// For each known Id, collects direct children as HasChildren and the parent as HasParent.
    /// relationshipType picks one of these case-insensitively after trimming, and null means both.
    /// Any other value, such as HasComponent, or a blank string (which trims to empty, not null)
    /// passes the Id check but yields an empty list for every known Id.
    /// </summary>
    private static async Task<IResult> QueryRelatedObjects(
        [FromBody] GetRelatedObjectsRequest request,
        ISender sender,
        CancellationToken ct)
    {
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        var (catalogue, datasetNames, _) = await BuildObjectCatalogueWithTagSet(sender, request.IncludeMetadata, ct);

        // Relationship filter (case-insensitive)
        var relationshipFilter = request.RelationshipType?.Trim();

        var results = new List<BulkResultItem<List<RelatedObjectResult>>>();
        foreach (var elementId in request.ElementIds)
        {
            if (!catalogue.TryGetValue(elementId, out _))
            {
                results.Add(I3xResponse.Fail<List<RelatedObjectResult>>(elementId, 404,
                    I3xHelpers.BuildNotFoundReason(elementId, datasetNames)));
                continue;
            }

            var related = new List<RelatedObjectResult>();

            // HasChildren (parent → children)
            if (relationshipFilter is null || relationshipFilter.Equals("HasChildren", StringComparison.OrdinalIgnoreCase))
            {
                // Children and parent are resolved from the catalogue values built for this
                // request, so they reflect the datasets and tags as they are now.
                foreach (var child in I3xHelpers.GetDirectChildren(elementId, catalogue.Values))
                {
                    related.Add(new RelatedObjectResult
                    {
                        SourceRelationship = "HasChildren",
                        Object = child
                    });
                }
            }

            // HasParent (child → parent)
            if (relationshipFilter is null || relationshipFilter.Equals("HasParent", StringComparison.OrdinalIgnoreCase))
            {
                var parent = I3xHelpers.GetParent(elementId, catalogue.Values);
                if (parent is not null)
                {
                    related.Add(new RelatedObjectResult
                    {
                        SourceRelationship = "HasParent",
                        Object = parent
                    });
                }
            }

            // A known Id with no matching relations still succeeds, with an empty list.
            results.Add(I3xResponse.Ok(elementId, related));
        }

        return I3xResponse.Bulk(results);
    }

    // ==================== Query ====================

    private static void MapQueryEndpoints(RouteGroupBuilder i3x, IConfiguration configuration)
    {
        i3x.MapPost("/objects/value", GetValues)
           .WithTags("Query")
           .WithSummary("Get last known value(s) for object(s)")
           .Produces<BulkResponse<CurrentValueResult>>(200);

        i3x.MapPost("/objects/history", GetHistory)
           .WithTags("Query")
           .WithSummary("Get historical values for object(s)")
           .Produces<BulkResponse<HistoricalValueResult>>(200);

        // Both PUT routes answer 501 and name the capability flag that GetInfo reports as false.
        i3x.MapPut("/objects/value", () => NotImplementedWrite("PUT /objects/value", "capabilities.update.current"))
           .Produces(501)
           .WithTags("Update")
           .WithSummary("Write current values (not supported, returns 501)");

        i3x.MapPut("/objects/history", () => NotImplementedWrite("PUT /objects/history", "capabilities.update.history"))
           .Produces(501)
           .WithTags("Update")
           .WithSummary("Write historical values (not supported, returns 501)");
    }

    private static IResult NotImplementedWrite(string route, string capability)
        => I3xResponse.Error(501, $"{route} is not supported ({capability} = false)");

    /// <summary>
    /// Only Ids found in the tag set are fetched, deduplicated through the HashSet, so repeated Ids
    /// share one lookup yet each still gets its own result entry in request order.
    /// </summary>
    private static async Task<IResult> GetValues(
        [FromBody] GetObjectValueRequest request,
        ISender sender,
        CancellationToken ct)
    {
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        var (catalogue, datasetNames, knownTagIds) = await BuildObjectCatalogueWithTagSet(sender, includeMetadata: false, ct);

        var tagsToFetch = new HashSet<string>(request.ElementIds.Where(knownTagIds.Contains));
        var tagValues = await FetchLastTagValues(sender, tagsToFetch, ct);

        var results = new List<BulkResultItem<CurrentValueResult>>();

        foreach (var elementId in request.ElementIds)
        {
            // A known tag with no fetched value is still a success: it reports GoodNoData stamped
            // with the current UTC time rather than a 404.
            if (knownTagIds.Contains(elementId))
            {
                // Tag element — use fetched value or default to GoodNoData
                if (!tagValues.TryGetValue(elementId, out var vqt))
                    vqt = I3xHelpers.GoodNoDataVqt(DateTime.UtcNow);

                results.Add(I3xResponse.Ok(elementId, new CurrentValueResult
                {
                    IsComposition = false,
                    Value = vqt.Value,
                    Quality = vqt.Quality,
                    Timestamp = vqt.Timestamp
                }));
            }
            else if (catalogue.ContainsKey(elementId))
            {
                // Container (dataset/folder) — no current value
                results.Add(I3xResponse.Ok(elementId, new CurrentValueResult
                {
                    IsComposition = false,
                    Value = null,
                    Quality = "GoodNoData",
                    Timestamp = I3xHelpers.FormatTimestamp(DateTime.UtcNow)
                }));
            }
            else
            {
                // Anything that is neither a tag nor a container ends here. This includes every Id
                // when the dataset query failed and the catalogue came back empty.
                results.Add(I3xResponse.Fail<CurrentValueResult>(elementId, 404,
                    I3xHelpers.BuildNotFoundReason(elementId, datasetNames)));
            }
        }

        return I3xResponse.Bulk(results);
    }

    /// <summary>
    /// Both bounds are required and must parse as RFC 3339. Equal start and end pass, and only a
    /// start after the end is rejected. These checks return a single 400 instead of per-item
    /// results.
    /// </summary>
    private static async Task<IResult> GetHistory(
        [FromBody] GetObjectHistoryRequest request,
        ISender sender,
        CancellationToken ct)
    {
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        if (!I3xRfc3339.TryParse(request.StartTime, out var startTime))
            return I3xResponse.Error(400, "startTime is required and must be an RFC 3339 timestamp");
        if (!I3xRfc3339.TryParse(request.EndTime, out var endTime))
            return I3xResponse.Error(400, "endTime is required and must be an RFC 3339 timestamp");

        if (startTime > endTime)
        {
            return I3xResponse.Error(400, "startTime must not be after endTime");
        }

        var bulk = await GetHistoryCore(request, startTime, endTime, sender, ct);
        return I3xResponse.Bulk(bulk);
    }

    /// <summary>
    /// Groups requested tags by dataset, so each dataset costs one GetTVQsQuery over the range
    /// converted to UTC, then builds results in request order. A failed dataset query marks each of
    /// its tags with the error text, and a tag absent from the response gets a does-not-exist
    /// reason; both surface as per-item 404s.
    /// </summary>
    private static async Task<List<BulkResultItem<HistoricalValueResult>>> GetHistoryCore(
        GetObjectHistoryRequest request,
        DateTime startTime,
        DateTime endTime,
        ISender sender,
        CancellationToken ct)
    {
        // Normalize to UTC once so all history queries share a consistent comparand.
        var startUtc = startTime.ToUniversalTime();

        var (catalogue, datasetNames, knownTagIds) = await BuildObjectCatalogueWithTagSet(sender, includeMetadata: false, ct);

        // Split element Ids into tag element Ids and container Ids
        var tagParts = request.ElementIds
            .Where(id => knownTagIds.Contains(id))
            .Select(id => (ElementId: id, Parsed: I3xHelpers.ParseElementId(id)!.Value))
            .ToList();

        // Fetch historical data per dataset
        var tagDataByElementId = new Dictionary<string, List<VQT>>();
        // Failure reasons are kept per element Id so the result loop can prefer them over the
        // generic "No history" text.
        var tagFetchErrors = new Dictionary<string, string>();
        // Ids in knownTagIds were built by CreateElementId, so ParseElementId is expected to
        // succeed for them, and its dataset part drives the grouping. A repeated request Id
        // repeats its tag name in the array and just rewrites the same dictionary entry.
        foreach (var group in tagParts.GroupBy(x => x.Parsed.Dataset))
        {
            var dataset = group.Key;
            var tagnames = group.Select(x => x.Parsed.Tagname).ToArray();

            // startUtc, the UTC start, is also passed to ToVQT for each sample below.
            var tvqsResult = await sender.Send(new GetTVQsQuery(
                dataset, tagnames, startTime.ToUniversalTime(), endTime.ToUniversalTime()), ct);

            if (!tvqsResult.IsSuccess)
            {
                foreach (var (elementId, _) in group)
                {
                    tagFetchErrors[elementId] =
                        $"History query failed: {tvqsResult.Error?.Message ?? "unknown error"}";
                }
                continue;
            }

            foreach (var (elementId, parsed) in group)
            {
                // Matching is by exact tag name; a null Tags collection counts as not found.
                var lookup = tvqsResult.Value.Tags?
                    .FirstOrDefault(t => t.TagInfo.Name == parsed.Tagname);

                if (lookup is null)
                {
                    tagFetchErrors[elementId] =
                        $"Tag '{parsed.Tagname}' does not exist in dataset '{dataset}'";
                    continue;
                }

                // A null Data collection is treated the same as no samples in range.
                var vqts = lookup.Value.Data?
                    .Select(d => I3xHelpers.ToVQT(d, startUtc))
                    .ToList() ?? [];

                // Ensure non-empty result with GoodNoData if tag exists but no data in range
                if (vqts.Count == 0)
                    vqts.Add(I3xHelpers.GoodNoDataVqt(endTime));

                // A known tag always stores a non-empty list here, so a tag that reaches this line
                // never returns an empty Values array.
                tagDataByElementId[elementId] = vqts;
            }
        }

        var results = new List<BulkResultItem<HistoricalValueResult>>();

        foreach (var elementId in request.ElementIds)
        {
            if (knownTagIds.Contains(elementId))
            {
                if (tagDataByElementId.TryGetValue(elementId, out var vqts))
                {
                    results.Add(I3xResponse.Ok(elementId, new HistoricalValueResult
                    {
                        IsComposition = false, Values = vqts
                    }));
                }
                else
                {
                    // An Id with a recorded failure reports that reason; the generic text covers
                    // any other tag with no stored data.
                    var reason = tagFetchErrors.GetValueOrDefault(elementId)
                        ?? $"No history for tag: {elementId}";
                    results.Add(I3xResponse.Fail<HistoricalValueResult>(elementId, 404, reason));
                }
            }
            else if (catalogue.ContainsKey(elementId))
            {
                // Container — no history
                results.Add(I3xResponse.Ok(elementId, new HistoricalValueResult
                {
                    IsComposition = false,
                    Values = [I3xHelpers.GoodNoDataVqt(endTime)]
                }));
            }
            else
            {
                results.Add(I3xResponse.Fail<HistoricalValueResult>(elementId, 404,
                    I3xHelpers.BuildNotFoundReason(elementId, datasetNames)));
            }
        }

        return results;
    }

    // ==================== Subscriptions ====================

    private static void MapSubscriptionEndpoints(RouteGroupBuilder i3x, IConfiguration configuration)
    {
        i3x.MapPost("/subscriptions", CreateSubscription)
           .WithTags("Subscribe")
           .WithSummary("Create a new subscription")
           .Produces<SuccessResponse<CreateSubscriptionResponse>>(200);

        i3x.MapPost("/subscriptions/list", ListSubscriptions)
           .WithTags("Subscribe")
           .WithSummary("Look up subscriptions by ID")
           .Produces<BulkResponse<SubscriptionDetail>>(200);

        i3x.MapPost("/subscriptions/register", RegisterItems)
           .WithTags("Subscribe")
           .WithSummary("Register monitored items")
           .Produces<BulkResponse<object>>(200);

        i3x.MapPost("/subscriptions/unregister", UnregisterItems)
           .WithTags("Subscribe")
           .WithSummary("Unregister monitored items")
           .Produces<BulkResponse<object>>(200);

        // Streams over Server-Sent Events, with event-stream compression applied to this route.
        i3x.MapPost("/subscriptions/stream", StreamSubscription)
           .WithTags("Subscribe")
           .WithSummary("Stream values via Server-Sent Events")
           .Produces(200, contentType: "text/event-stream")
           .WithEventStreamCompression<RouteHandlerBuilder>();

        i3x.MapPost("/subscriptions/sync", SyncSubscription)
           .WithTags("Subscribe")
           .WithSummary("Poll/sync queued value batches with acknowledgement")
           .WithDescription("Returns all un-acknowledged batches as [{ sequenceNumber, updates: [...] }]. lastSequenceNumber acknowledges all batches with sequenceNumber <= N; -1 clears all pending. Returns HTTP 206 when queue overflow dropped one or more batches, and HTTP 400 while the subscription has an open stream.")
           .Produces<SuccessResponse<List<SyncBatch>>>(200)
           .Produces<SuccessResponse<List<SyncBatch>>>(206);

        i3x.MapPost("/subscriptions/delete", DeleteSubscriptions)
           .WithTags("Subscribe")
           .WithSummary("Delete one or more subscriptions")
           .Produces<BulkResponse<object>>(200);
    }

    /// <summary>
    /// clientId is required and displayName is optional. The manager issues the subscription Id,
    /// which later calls pass back together with the same clientId.
    /// </summary>
    private static IResult CreateSubscription(
        [FromBody] CreateSubscriptionRequest request,
        I3xSubscriptionManager manager)
    {
        if (string.IsNullOrEmpty(request.ClientId))
            return I3xResponse.Error(400, "clientId is required");

        var sub = manager.Create(request.ClientId!, request.DisplayName);

        return I3xResponse.Success(new CreateSubscriptionResponse
        {
            ClientId = sub.ClientId,
            SubscriptionId = sub.SubscriptionId,
            DisplayName = sub.DisplayName
        });
    }

    private static IResult ListSubscriptions(
        [FromBody] ListSubscriptionsRequest request,
        I3xSubscriptionManager manager)
    {
        if (string.IsNullOrEmpty(request.ClientId))
            return I3xResponse.Error(400, "clientId is required");
        if (request.SubscriptionIds.Count == 0)
            return I3xResponse.Error(400, "subscriptionIds must contain at least one element");

        // Each Id is looked up together with the request's clientId, and a null result becomes a
        // per-item 404 without stopping the others.
        var results = request.SubscriptionIds.Select(id =>
        {
            var sub = manager.TryGet(id, request.ClientId!);
            if (sub is null)
                return I3xResponse.FailBySub<SubscriptionDetail>(id, 404, $"Subscription not found: {id}");

            // Items that share a RegisteredAs value collapse into one descriptor, taking MaxDepth
            // from the first item in the group. RegisterItems below sets RegisteredAs to the tag's
            // own Id, so each registered tag gives one descriptor.
            var objectsGroupedByElementId = sub.Items.Values
                .GroupBy(m => m.RegisteredAs)
                .Select(g => new MonitoredObjectDescriptor
                {
                    ElementId = g.Key,
                    MaxDepth = g.First().MaxDepth
                })
                .ToList();

            return I3xResponse.OkBySub(id, new SubscriptionDetail
            {
                SubscriptionId = sub.SubscriptionId,
                DisplayName = sub.DisplayName,
                MonitoredObjects = objectsGroupedByElementId
            });
        });

        return I3xResponse.Bulk(results);
    }

    /// <summary>
    /// Classifies each Id against a fresh catalogue. Only tags become monitored items, keyed by
    /// their element Id; a container Id is acknowledged as success but registers nothing. TryAdd
    /// keeps the existing entry when a tag is registered twice, so a second call with a different
    /// maxDepth does not change it.
    /// </summary>
    private static async Task<IResult> RegisterItems(
        [FromBody] RegisterMonitoredItemsRequest request,
        I3xSubscriptionManager manager,
        ISender sender,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(request.ClientId) || string.IsNullOrEmpty(request.SubscriptionId))
            return I3xResponse.Error(400, "clientId and subscriptionId are required");
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        var sub = manager.TryGet(request.SubscriptionId!, request.ClientId!);
        if (sub is null)
            return I3xResponse.Error(404, $"Subscription not found: {request.SubscriptionId}");

        var (catalogue, datasetNames, knownTagIds) = await BuildObjectCatalogueWithTagSet(sender, includeMetadata: false, ct);

        var results = new List<BulkResultItem<object>>();

        foreach (var elementId in request.ElementIds)
        {
            if (knownTagIds.Contains(elementId))
            {
                var parsed = I3xHelpers.ParseElementId(elementId)!.Value;
                sub.Items.TryAdd(elementId, new MonitoredItem
                {
                    TagElementId = elementId,
                    Dataset = parsed.Dataset,
                    Tagname = parsed.Tagname,
                    RegisteredAs = elementId,
                    MaxDepth = request.MaxDepth
                });
                results.Add(I3xResponse.Ok<object>(elementId, null));
            }
            else if (catalogue.ContainsKey(elementId))
            {
                results.Add(I3xResponse.Ok<object>(elementId, null));
            }
            else
            {
                results.Add(I3xResponse.Fail<object>(elementId, 404,
                    I3xHelpers.BuildNotFoundReason(elementId, datasetNames)));
            }
        }

        return I3xResponse.Bulk(results);
    }

    /// <summary>
    /// Mirrors RegisterItems, but also removes Ids that are still in the subscription after
    /// dropping out of the catalogue, such as a tag whose dataset is gone. Removing a known tag
    /// that was never registered still reports success, as does a container Id.
    /// </summary>
    private static async Task<IResult> UnregisterItems(
        [FromBody] RegisterMonitoredItemsRequest request,
        I3xSubscriptionManager manager,
        ISender sender,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(request.ClientId) || string.IsNullOrEmpty(request.SubscriptionId))
            return I3xResponse.Error(400, "clientId and subscriptionId are required");
        if (request.ElementIds.Count == 0)
            return I3xResponse.Error(400, "elementIds must contain at least one element");

        var sub = manager.TryGet(request.SubscriptionId!, request.ClientId!);
        if (sub is null)
            return I3xResponse.Error(404, $"Subscription not found: {request.SubscriptionId}");

        var (catalogue, datasetNames, knownTagIds) = await BuildObjectCatalogueWithTagSet(sender, includeMetadata: false, ct);

        var results = new List<BulkResultItem<object>>();

        foreach (var elementId in request.ElementIds)
        {
            if (knownTagIds.Contains(elementId))
            {
                sub.Items.TryRemove(elementId, out _);
                results.Add(I3xResponse.Ok<object>(elementId, null));
            }
            else if (catalogue.ContainsKey(elementId))
            {
                results.Add(I3xResponse.Ok<object>(elementId, null));
            }
            else if (sub.Items.TryRemove(elementId, out _))
            {
                // Item still registered under an element Id no longer in the catalogue
                results.Add(I3xResponse.Ok<object>(elementId, null));
            }
            else
            {
                results.Add(I3xResponse.Fail<object>(elementId, 404,
                    I3xHelpers.BuildNotFoundReason(elementId, datasetNames)));
            }
        }

        return I3xResponse.Bulk(results);
    }

    /// <summary>
    /// Writes to the response directly instead of returning an IResult, because it holds the
    /// connection open. Validation errors are written as JSON before any event-stream header is
    /// set. After that, entries from the subscription's channel are relayed until the channel
    /// completes or ct is cancelled.
    /// </summary>
    private static async Task StreamSubscription(
        [FromBody] StreamRequest request,
        I3xSubscriptionManager manager,
        HttpContext context,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(request.ClientId))
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(
                new ErrorResponse(false, ResponseDetail.FromStatus(400, "clientId is required")), ct);
            return;
        }

        var sub = manager.TryGet(request.SubscriptionId, request.ClientId);
        if (sub is null)
        {
            context.Response.StatusCode = 404;
            await context.Response.WriteAsJsonAsync(
                new ErrorResponse(false, ResponseDetail.FromStatus(404, $"Subscription not found: {request.SubscriptionId}")), ct);
            return;
        }

        context.Response.Headers.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        context.Response.Headers.Connection = "keep-alive";

        // The channel is opened only after validation, so a rejected request never starts
        // streaming. Every path after this line reaches StopStreaming in the finally block.
        var channel = sub.StartStreaming();
        var jsonOptions = context.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;

        try
        {
            // Immediately send a heartbeat so clients know the stream is open
            await context.Response.WriteAsync(": stream open\n\n", ct);
            // A line starting with a colon is an SSE comment, so this opens the stream without
            // delivering an event; the flush pushes it out at once.
            await context.Response.Body.FlushAsync(ct);

            await foreach (var entry in channel.Reader.ReadAllAsync(ct))
            {
                // Each entry is sent as its own one-element JSON array using the app's minimal-API
                // serializer options. It is framed as a data line ended by a blank line and
                // flushed immediately.
                var json = System.Text.Json.JsonSerializer.Serialize(new[] { entry }, jsonOptions);
                await context.Response.WriteAsync($"data: {json}\n\n", ct);
                await context.Response.Body.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on cancellation, channel completion or any other exception, releasing this
            // channel from the subscription. Cancellation itself is swallowed, so a client
            // disconnect ends the request quietly.
            sub.StopStreaming(channel);
        }
    }

    /// <summary>
    /// Passes lastSequenceNumber to Sync as the acknowledgement and returns the batches that
    /// remain. An open stream turns the result into a 400; otherwise the batches are copied into
    /// response DTOs, and the response is partial when the queue dropped updates.
    /// </summary>
    private static IResult SyncSubscription(
        [FromBody] SyncRequest request,
        I3xSubscriptionManager manager)
    {
        if (string.IsNullOrEmpty(request.ClientId))
            return I3xResponse.Error(400, "clientId is required");

        var sub = manager.TryGet(request.SubscriptionId, request.ClientId!);
        if (sub is null)
            return I3xResponse.Error(404, $"Subscription not found: {request.SubscriptionId}");

        // Sync runs before the open-stream check, which reads the StreamOpen flag from the
        // returned result.
        var syncResult = sub.Sync(request.LastSequenceNumber);

        if (syncResult.StreamOpen)
        {
            return I3xResponse.Error(400,
                "The subscription has an open stream, so /subscriptions/sync cannot be used. " +
                "Close the stream before calling sync.");
        }

        var batches = syncResult.Batches
            .Select(b => new SyncBatch
            {
                SequenceNumber = b.SequenceNumber,
                Updates = [.. b.Updates]
            })
            .ToList();

        if (!syncResult.UpdatesDropped)
            return I3xResponse.Success(batches);

        // Partial is the HTTP 206 case declared on the route.
        return I3xResponse.Partial(batches);
    }

    private static IResult DeleteSubscriptions(
        [FromBody] DeleteSubscriptionsRequest request,
        I3xSubscriptionManager manager)
    {
        if (string.IsNullOrEmpty(request.ClientId))
            return I3xResponse.Error(400, "clientId is required");
        if (request.SubscriptionIds.Count == 0)
            return I3xResponse.Error(400, "subscriptionIds must contain at least one element");

        // Each Id is deleted independently with the request's clientId, and a miss reports 404
        // without affecting the others. The Select is lazy, so TryDelete runs only as the results
        // are enumerated.
        var results = request.SubscriptionIds.Select(id =>
        {
            return manager.TryDelete(id, request.ClientId!)
                ? I3xResponse.OkBySub<object>(id, null)
                : I3xResponse.FailBySub<object>(id, 404, $"Subscription not found: {id}");
        });

        return I3xResponse.Bulk(results);
    }

    // ==================== Shared Helpers ====================

    /// <summary>
    /// Builds the complete object catalogue (datasets, folders, tags) and the set of tag element Ids,
    /// keyed by ElementId so lookups are O(1).
    /// </summary>
    private static async Task<(Dictionary<string, ObjectInstance> Catalogue, HashSet<string> DatasetNames, HashSet<string> KnownTagIds)>
        BuildObjectCatalogueWithTagSet(ISender sender, bool includeMetadata, CancellationToken ct)
    {
        // A failed dataset query yields three empty sets rather than an error. Callers then report
        // every requested Id as a 404.
        var datasetsResult = await sender.Send(new GetDatasetsQuery(), ct);
        if (!datasetsResult.IsSuccess)
            return ([], [], []);

        var catalogue = new Dictionary<string, ObjectInstance>();
        var datasetNames = new HashSet<string>();
        var knownTagIds = new HashSet<string>();

        // Tags are queried one dataset at a time, in sequence. A dataset name is recorded even
        // when its tag query fails, but none of that dataset's objects enter the catalogue.
        foreach (var dataset in datasetsResult.Value)
        {
            datasetNames.Add(dataset.Name);
            var tagsResult = await sender.Send(new GetTagsQuery(dataset.Name), ct);
            if (tagsResult.IsSuccess)
            {
                // Tag groups from the query result are flattened into one list of names; for
                // example, groups {A, B} and {C} give A, B, C.
                var tagNames = tagsResult.Value.Values
                    .SelectMany(t => t)
                    .Select(t => t.Name)
                    .ToList();

                // Tag Ids are built from dataset and tag name with CreateElementId, the same form
                // that GetHistoryCore and RegisterItems parse back with ParseElementId.
                foreach (var name in tagNames)
                    knownTagIds.Add(I3xHelpers.CreateElementId(dataset.Name, name));

                // Assigning by indexer lets a later object replace an earlier one with the same
                // ElementId instead of throwing.
                foreach (var obj in I3xHelpers.GenerateObjectsForDataset(dataset.Name, tagNames, includeMetadata))
                    catalogue[obj.ElementId] = obj;
            }
        }

        return (catalogue, datasetNames, knownTagIds);
    }

    /// <summary>
    /// Fetches the last (most recent) known value for each tag Id.
    /// Tags with no historical data are left out of the result.
    /// </summary>
    private static async Task<Dictionary<string, VQT>> FetchLastTagValues(
        ISender sender,
        IEnumerable<string> tagElementIds,
        CancellationToken ct)
    {
        // Ids that fail to parse are dropped. Each dataset costs one GetTVQsQuery with no absolute
        // range and a relative start of -1h. Tags with no returned data, or whose dataset query
        // failed, are left out of the result, and GetValues then reports them as GoodNoData.
        var cache = new Dictionary<string, VQT>();

        // Group by dataset and fetch in bulk
        var parsed = tagElementIds
            .Select(id => (Id: id, Parts: I3xHelpers.ParseElementId(id)))
            .Where(p => p.Parts != null)
            .GroupBy(p => p.Parts!.Value.Dataset);

        foreach (var group in parsed)
        {
            var dataset = group.Key;
            var tagnames = group.Select(p => p.Parts!.Value.Tagname).ToArray();

            var result = await sender.Send(new GetTVQsQuery(dataset, tagnames, null, null, RelativeStart: "-1h"), ct);
            if (result.IsSuccess)
            {
                foreach (var (id, parts) in group)
                {
                    var tagname = parts!.Value.Tagname;
                    var tagData = result.Value.Tags?.FirstOrDefault(t => t.TagInfo.Name == tagname);
                    if (tagData?.Data is { Count: > 0 })
                    {
                        // The sample with the greatest timestamp wins whatever the response order;
                        // for example, samples at 10:00, 10:05 and 10:02 give the 10:05 one.
                        var latest = tagData.Value.Data.OrderByDescending(t => t.Timestamp).First();
                        // A DateTime.MinValue timestamp counts as no value and leaves the tag out
                        // of the result.
                        if (latest.Timestamp > DateTime.MinValue)
                            cache[id] = I3xHelpers.ToVQT(latest);
                    }
                }
            }
        }

        return cache;
    }
}
