using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.V2.Domains.Nodes;
using Selravo.Atlas.Application.V2.Domains.Query;
using Selravo.Atlas.Application.V2.Domains.Relationships;
using Selravo.Atlas.Application.V2.Libraries.Nodes;
using Selravo.Atlas.Application.V2.Libraries.Relationships;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.API.I3x;
using Selravo.Core.API.I3x.Subscriptions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// Atlas implementation of the i3X API.
///
/// All endpoints live under the <c>/i3x/v1</c> route prefix, which sits alongside Atlas's own
/// <c>/api/v2</c>. Errors always return an i3X error body with the appropriate HTTP status code.
///
/// Atlas is polling-only: subscription streaming returns <c>501 Not Implemented</c>, and the value
/// write endpoints are likewise unsupported.
///
/// When authentication is enabled the route group requires the API access policy. Per the i3X
/// specification's §5.1.3, "Retrieving server information MUST NOT require authentication", so
/// <c>GET /info</c> allows anonymous access.
///
/// The scope defaults to every domain and library the repository contains. Set
/// <see cref="I3xOptions.Domain"/> to pin the surface to a single domain.
/// </summary>
public static class I3xEndpoints
{
    /// <summary>
    /// Libraries that are an application's own implementation detail rather than contributed
    /// modelling content. They still load, and their instances remain readable through
    /// <c>GET /api/v2</c>, but i3X does not advertise their namespaces, object types or relationship
    /// types.
    /// </summary>
    private static readonly HashSet<string> HiddenLibraries = new(StringComparer.OrdinalIgnoreCase)
    {
        "atlas-core"
    };

    private const string DomainNotFoundKey = "Domain.NotFound";

    /// <summary>
    /// Maps the i3X endpoints onto a dedicated <c>/i3x/v1</c> route group.
    /// </summary>
    public static void MapI3xEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The group name is what Swashbuckle uses to put these endpoints in their own document.
        var group = app.MapGroup("/i3x/v1")
            .WithGroupName("i3x");

        // Allow any origin, method and header.
        group.RequireCors(policy => policy
            .AllowAnyOrigin()
            .AllowAnyMethod()
            .AllowAnyHeader());

        // The API access policy applies only when authentication is enabled.
        if (AuthExtensions.IsAuthEnabled(configuration))
            group.RequireAuthorization("ApiAccess");

        // Server information (required by the i3X spec §5.1.3, no authentication).
        group.MapGet("/info", GetInfo)
            .WithName("I3xGetInfo")
            .WithTags("Info")
            .WithDescription("Returns spec version, server version, and capability flags. May be used as a health check. MUST NOT require authentication (per spec §5.1.3).")
            .WithSummary("Server info and capabilities")
            .Produces<I3xSingleResult<I3xServerInfo>>()
            .AllowAnonymous();

        // ── Discovery ───────────────────────────────────────────────────────

        group.MapGet("/namespaces", GetNamespaces)
            .WithName("I3xGetNamespaces")
            .WithTags("Explore")
            .WithSummary("List all namespaces")
            .WithDescription("Returns the namespaces of the Atlas domains and libraries.")
            .Produces<I3xSingleResult<IReadOnlyList<I3xNamespace>>>();

        group.MapGet("/objecttypes", GetObjectTypes)
            .WithName("I3xGetObjectTypes")
            .WithTags("Explore")
            .WithSummary("List all object types")
            .WithDescription("Returns the object types of the Atlas domains and libraries. Filter by namespaceUri.")
            .Produces<I3xSingleResult<List<I3xObjectType>>>();

        group.MapPost("/objecttypes/query", PostObjectTypesQuery)
            .WithName("I3xPostObjectTypesQuery")
            .WithTags("Explore")
            .WithSummary("Query object types by ElementId(s)")
            .Produces<I3xBulkResult<I3xObjectType>>();

        group.MapGet("/relationshiptypes", GetRelationshipTypes)
            .WithName("I3xGetRelationshipTypes")
            .WithTags("Explore")
            .WithSummary("List all relationship types")
            .WithDescription("Returns the HasParent, HasChildren, HasComponent and ComponentOf relationship types, and the ones the Atlas libraries declare.")
            .Produces<I3xSingleResult<List<I3xRelationshipType>>>();

        group.MapPost("/relationshiptypes/query", PostRelationshipTypesQuery)
            .WithName("I3xPostRelationshipTypesQuery")
            .WithTags("Explore")
            .WithSummary("Query relationship types by ElementId(s)")
            .Produces<I3xBulkResult<I3xRelationshipType>>();

        // ── Query ───────────────────────────────────────────────────────────

        group.MapGet("/objects", GetObjects)
            .WithName("I3xGetObjects")
            .WithTags("Explore")
            .WithSummary("List all object instances")
            .WithDescription("Returns Domains and instances. Filter by typeElementId or root=true.")
            .Produces<I3xSingleResult<List<I3xObjectInstance>>>();

        group.MapPost("/objects/list", PostObjectsList)
            .WithName("I3xPostObjectsList")
            .WithTags("Explore")
            .WithSummary("Look up objects by ElementId(s)")
            .Produces<I3xBulkResult<I3xObjectInstance>>();

        group.MapPost("/objects/related", PostObjectsRelated)
            .WithName("I3xPostObjectsRelated")
            .WithTags("Explore")
            .WithSummary("Query related objects")
            .Produces<I3xBulkResult<List<I3xRelatedObjectResult>>>();

        group.MapPost("/objects/value", PostObjectsValue)
            .WithName("I3xPostObjectsValue")
            .WithTags("Query")
            .WithSummary("Get last known value(s) for object(s)")
            .Produces<I3xBulkResult<I3xCurrentValueResult>>();

        group.MapPost("/objects/history", PostObjectsHistory)
            .WithName("I3xPostObjectsHistory")
            .WithTags("Query")
            .WithSummary("Get historical values for object(s)")
            .Produces<I3xBulkResult<I3xHistoricalValueResult>>();

        group.MapPut("/objects/value", PutObjectsValue)
            .WithName("I3xPutObjectsValue")
            .WithTags("Update")
            .WithSummary("Write current values (not supported, returns 501)")
            .Produces(StatusCodes.Status501NotImplemented);

        group.MapPut("/objects/history", PutObjectsHistory)
            .WithName("I3xPutObjectsHistory")
            .WithTags("Update")
            .WithSummary("Write historical values (not supported, returns 501)")
            .Produces(StatusCodes.Status501NotImplemented);

        // ── Subscribe ───────────────────────────────────────────────────────

        group.MapPost("/subscriptions", PostSubscriptions)
            .WithName("I3xPostSubscriptions")
            .WithTags("Subscribe")
            .WithSummary("Create a new subscription")
            .Produces<I3xSingleResult<I3xSubscriptionResult>>();

        group.MapPost("/subscriptions/list", PostSubscriptionsList)
            .WithName("I3xPostSubscriptionsList")
            .WithTags("Subscribe")
            .WithSummary("Look up subscriptions by ID")
            .Produces<I3xSubscriptionBulkResult<I3xSubscriptionDetail>>();

        group.MapPost("/subscriptions/delete", PostSubscriptionsDelete)
            .WithName("I3xPostSubscriptionsDelete")
            .WithTags("Subscribe")
            .WithSummary("Delete one or more subscriptions")
            .Produces<I3xSubscriptionBulkResult<object>>();

        group.MapPost("/subscriptions/register", PostSubscriptionsRegister)
            .WithName("I3xPostSubscriptionsRegister")
            .WithTags("Subscribe")
            .WithSummary("Register monitored items")
            .Produces<I3xBulkResult<object>>();

        group.MapPost("/subscriptions/unregister", PostSubscriptionsUnregister)
            .WithName("I3xPostSubscriptionsUnregister")
            .WithTags("Subscribe")
            .WithSummary("Unregister monitored items")
            .Produces<I3xBulkResult<object>>();

        group.MapPost("/subscriptions/sync", PostSubscriptionsSync)
            .WithName("I3xPostSubscriptionsSync")
            .WithTags("Subscribe")
            .WithSummary("Poll/sync queued value batches with acknowledgement")
            .WithDescription("Returns all un-acknowledged batches as [{ sequenceNumber, updates: [...] }]. lastSequenceNumber acknowledges all batches with sequenceNumber <= N; -1 clears all pending. Returns HTTP 206 when queue overflow dropped one or more batches.")
            .Produces<I3xSyncResponse>()
            .Produces<I3xSyncResponse>(statusCode: StatusCodes.Status206PartialContent);

        group.MapPost("/subscriptions/stream", PostSubscriptionsStream)
            .WithName("I3xPostSubscriptionsStream")
            .WithTags("Subscribe")
            .WithSummary("Stream values via Server-Sent Events (not supported, returns 501)")
            .Produces(StatusCodes.Status501NotImplemented);
    }

    // ── i. Server information ───────────────────────────────────────────────

    /// <summary>
    /// Server information and capabilities (§5.1.3). The only endpoint in the group that allows
    /// anonymous access.
    /// </summary>
    private static IResult GetInfo([FromServices] AtlasInstance instance)
    {
        return Results.Json(new I3xSingleResult<I3xServerInfo>(true, I3xProjectors.GetServerInfo(instance.Name)));
    }

    // ── ii. Discovery ───────────────────────────────────────────────────────

    private static async Task<IResult> GetNamespaces(
        IOptions<I3xOptions> opts,
        ISender sender,
        CancellationToken ct)
    {
        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var nodesResult = await LoadNodesAsync(scope, sender, ct);
        if (nodesResult.IsFailure)
            return await I3xReadError(nodesResult.Error, scope, cfg, sender, ct);

        var relsResult = await LoadRelationshipsAsync(scope, sender, ct);
        if (relsResult.IsFailure)
            return await I3xReadError(relsResult.Error, scope, cfg, sender, ct);

        var uris = VisibleNodes(nodesResult.Value).Select(n => n.Uri)
            .Concat(VisibleRelationships(relsResult.Value).Select(r => r.Uri));

        var namespaces = I3xProjectors.ProjectNamespaces(uris).ToList();
        // The synthesized types reference the atlas-core namespace, so advertise it too.
        namespaces.Add(I3xProjectors.SyntheticNamespaceDefinition());

        return Results.Json(new I3xSingleResult<IReadOnlyList<I3xNamespace>>(true, namespaces));
    }

    private static async Task<IResult> GetObjectTypes(
        IOptions<I3xOptions> opts,
        ISender sender,
        string? namespaceUri,
        CancellationToken ct)
    {
        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var nodesResult = await LoadNodesAsync(scope, sender, ct);
        if (nodesResult.IsFailure)
            return await I3xReadError(nodesResult.Error, scope, cfg, sender, ct);

        IEnumerable<NodeDefinition> nodes = VisibleNodes(nodesResult.Value);

        // The namespace filter matches exactly and is case-sensitive. A URI that differs only in
        // case matches nothing.
        if (!string.IsNullOrEmpty(namespaceUri))
        {
            nodes = nodes.Where(n =>
            {
                var (ns, _) = I3xProjectors.ExtractNamespace(n.Uri);
                return string.Equals(ns, namespaceUri, StringComparison.Ordinal);
            });
        }

        // The lookup map is built from every loaded node, hidden ones included. A visible type can
        // then still reference a base type that is not advertised itself.
        var allByUri = nodesResult.Value.ToDictionary(n => n.Uri, StringComparer.Ordinal);
        var types = nodes.Select(n => I3xProjectors.ProjectNodeToObjectType(n, allByUri)).ToList();

        // Surfaced whenever the "Domain" type is reachable: always when unfiltered, or when the
        // caller asks for the atlas-core namespace.
        if (string.IsNullOrEmpty(namespaceUri)
            || string.Equals(namespaceUri, "https://selravo.com/atlas", StringComparison.Ordinal))
        {
            types.Add(I3xProjectors.DomainObjectType());
        }

        return Results.Json(new I3xSingleResult<List<I3xObjectType>>(true, types));
    }

    private static async Task<IResult> GetRelationshipTypes(
        IOptions<I3xOptions> opts,
        ISender sender,
        string? namespaceUri,
        CancellationToken ct)
    {
        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var relsResult = await LoadRelationshipsAsync(scope, sender, ct);
        if (relsResult.IsFailure)
            return await I3xReadError(relsResult.Error, scope, cfg, sender, ct);

        IEnumerable<RelationshipDefinition> rels = VisibleRelationships(relsResult.Value);

        if (!string.IsNullOrEmpty(namespaceUri))
        {
            rels = rels.Where(r =>
            {
                var (ns, _) = I3xProjectors.ExtractNamespace(r.Uri);
                return string.Equals(ns, namespaceUri, StringComparison.Ordinal);
            });
        }

        var types = I3xProjectors.ProjectRelationshipTypesWithInverses(rels).ToList();

        // The built-in relationship types Atlas emits on composition trees and related-object lists.
        if (string.IsNullOrEmpty(namespaceUri)
            || string.Equals(namespaceUri, "https://selravo.com/atlas", StringComparison.Ordinal))
        {
            types.AddRange(I3xProjectors.SyntheticRelationshipTypes());
        }

        return Results.Json(new I3xSingleResult<List<I3xRelationshipType>>(true, types));
    }

    // ── iii. Query ──────────────────────────────────────────────────────────

    private static async Task<IResult> GetObjects(
        IOptions<I3xOptions> opts,
        ISender sender,
        string? typeElementId,
        bool? root,
        bool? includeMetadata,
        CancellationToken ct)
    {
        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var metadata = includeMetadata == true;
        typeElementId = await CanonicalTypeFilterAsync(scope, sender, typeElementId, ct);
        // The earlier canonicalization turns every spelling of "Domain" into the exact string
        // "Domain", so the later checks can rely on it.
        var wantsDomains = string.IsNullOrEmpty(typeElementId)
            || string.Equals(typeElementId, "Domain", StringComparison.OrdinalIgnoreCase);

        // Domain roots first: a Domain is a valid value of every object-producing endpoint even
        // though it has no instance row.
        var containment = await ContainmentTypesAsync(scope, sender, ct);
        var objects = new List<I3xObjectInstance>();

        if (wantsDomains)
        {
            foreach (var domain in scope.Domains)
            {
                objects.Add(await ProjectDomainRootAsync(scope, sender, domain, containment, metadata, ct));
            }
        }

        // typeElementId=Domain names only the synthetic root type, which the root case above covers.
        var wantsInstances = !(root == true)
            && !string.Equals(typeElementId, "Domain", StringComparison.OrdinalIgnoreCase);

        if (wantsInstances)
        {
            var result = await LoadInstancesAsync(scope, sender, typeElementId, root, ct);
            if (result.IsFailure)
                return await I3xReadError(result.Error, scope, cfg, sender, ct);

            var forParents = result.Value.Items;

            // Hierarchy parent/child relationships may cross a type or root filter (the parent of a
            // matching child may not itself match), so they are resolved against the whole instance
            // set rather than the filtered one.
            if (metadata && (!string.IsNullOrEmpty(typeElementId) || root.HasValue))
            {
                var full = await LoadInstancesAsync(scope, sender, null, null, ct);
                if (full.IsSuccess) forParents = full.Value.Items;
            }

            var parentOf = await BuildParentMapAsync(scope, sender, forParents, containment, ct);
            // Every key in parentOf has exactly one value, so inverting the map gives each
            // parent's children. A missing key in the lookup yields an empty sequence, not an
            // exception.
            var childrenOf = parentOf.ToLookup(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);
            objects.AddRange(result.Value.Items.Select(i => ProjectInstanceInScope(i, metadata, parentOf, childrenOf)));
        }

        return Results.Json(new I3xSingleResult<List<I3xObjectInstance>>(true, objects));
    }

    /// <summary>
    /// Translates a client-supplied <c>typeElementId</c> filter to the form the loaded node URIs
    /// carry: an exact match is kept, otherwise the first case-insensitive match is used, and an
    /// unknown filter passes through unchanged. Any spelling of "Domain" is normalised to "Domain".
    /// </summary>
    private static async Task<string?> CanonicalTypeFilterAsync(
        I3xScope scope, ISender sender, string? typeElementId, CancellationToken ct)
    {
        // An empty filter is returned as it is, which means no type filter.
        if (string.IsNullOrEmpty(typeElementId))
            return typeElementId;

        if (string.Equals(typeElementId, "Domain", StringComparison.OrdinalIgnoreCase))
            return "Domain";

        var nodes = await LoadNodesAsync(scope, sender, ct);
        // If the nodes cannot be loaded, the filter is passed through unchanged, so the instance
        // query decides what matches.
        if (nodes.IsFailure)
            return typeElementId;

        var visible = VisibleNodes(nodes.Value).Select(n => n.Uri).ToList();

        // Exact string first.
        if (visible.Contains(typeElementId, StringComparer.Ordinal))
            return typeElementId;

        // When several URIs differ only in case, the ordinal first one is chosen, so the result
        // does not depend on load order.
        return visible.Where(uri => string.Equals(uri, typeElementId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(uri => uri, StringComparer.Ordinal)
                .FirstOrDefault()
            ?? typeElementId;
    }

    private static async Task<IResult> PostObjectsList(
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xGetObjectsRequest request,
        CancellationToken ct)
    {
        if (request is null || request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("elementIds must be a non-empty array.", StatusCodes.Status400BadRequest);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var allResult = await LoadInstancesAsync(scope, sender, null, null, ct);
        if (allResult.IsFailure)
            return await I3xReadError(allResult.Error, scope, cfg, sender, ct);

        // The index keys on the canonical domain-qualified form (§6.1.2), so a batch may mix roots
        // of any loaded domain.
        var byId = allResult.Value.Items.ToDictionary(i => i.ElementId, StringComparer.Ordinal);
        // Bare and qualified spellings of the same object collapse into one entry for the
        // parent-map context. The output loop below still walks the original request ids, so
        // duplicates in the request are each answered.
        var requested = request.ElementIds
            .Select(id => ResolveRef(scope, id) is { } r ? Canonical(scope, r) : id)
            .Distinct(StringComparer.Ordinal)
            .Select(id => byId.GetValueOrDefault(id))
            .OfType<InstanceRecord>()
            .ToList();

        // The parent map is resolved over the requested set, or over every loaded instance when
        // metadata is requested, so that relationship neighbours are found from either direction.
        var containment = await ContainmentTypesAsync(scope, sender, ct);
        // Without metadata, only each requested instance's own parent is needed. With metadata,
        // children must also be found, which needs the whole instance set.
        var context = request.IncludeMetadata ? allResult.Value.Items : requested;
        var parentOf = await BuildParentMapAsync(scope, sender, context, containment, ct);
        var childrenOf = parentOf.ToLookup(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);

        var items = new List<I3xBulkItem<I3xObjectInstance>>();
        var anyFailed = false;

        foreach (var elementId in request.ElementIds)
        {
            // Domain roots are checked before the instance index, because a root has no instance
            // row and would otherwise be reported as not found.
            if (IsDomainRootInScope(scope, elementId, out var domainRootDomain))
            {
                items.Add(new I3xBulkItem<I3xObjectInstance>(
                    Success: true,
                    ElementId: elementId,
                    Result: await ProjectDomainRootAsync(scope, sender, domainRootDomain, containment, request.IncludeMetadata, ct),
                    Error: null));
                continue;
            }

            var r = ResolveRef(scope, elementId);
            var canonical = r is { } cr ? Canonical(scope, cr) : elementId;
            if (byId.TryGetValue(canonical, out var instance))
            {
                items.Add(new I3xBulkItem<I3xObjectInstance>(
                    Success: true,
                    ElementId: elementId,
                    Result: ProjectInstanceInScope(instance, request.IncludeMetadata, parentOf, childrenOf),
                    Error: null));
            }
            else
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<I3xObjectInstance>(
                    Success: false,
                    ElementId: elementId,
                    Result: null,
                    Error: new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Object '{elementId}' was not found.")));
            }
        }

        return Results.Json(new I3xBulkResult<I3xObjectInstance>(Success: !anyFailed, Results: items, Error: null));
    }

    private static async Task<IResult> PostObjectsRelated(
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xGetRelatedObjectsRequest request,
        CancellationToken ct)
    {
        if (request is null || request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("elementIds must be a non-empty array.", StatusCodes.Status400BadRequest);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        // Canonical index of the loaded scope, so a returned edge resolves into the full id.
        var allResult = await LoadInstancesAsync(scope, sender, null, null, ct);
        if (allResult.IsFailure)
            return await I3xReadError(allResult.Error, scope, cfg, sender, ct);

        var instanceIndex = allResult.Value.Items.ToDictionary(i => i.ElementId, StringComparer.Ordinal);
        var containment = await ContainmentTypesAsync(scope, sender, ct);
        var parentOf = await BuildParentMapAsync(scope, sender, allResult.Value.Items, containment, ct);
        // Every instance has at most one tree parent, so its children can be derived once from the
        // parent map rather than queried per object.
        var childrenOf = parentOf.ToLookup(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);

        var relationshipsResult = await LoadRelationshipsAsync(scope, sender, ct);
        // A failed relationship load does not fail this request. It only removes the declared
        // reverse names, and ProjectRelatedObjects then falls back to synthesized names.
        var relationships = relationshipsResult.IsSuccess ? relationshipsResult.Value : [];
        // The response names each relationship by its reverse (spec §5.1.5.2).
        var reverseOfByType = relationships.ToDictionary(
            r => r.Uri,
            r => I3xProjectors.ProjectRelationshipToType(r).ReverseOf,
            StringComparer.Ordinal);

        // The synthesized reverseOf names, mapped to the reverse names the response uses.
        var syntheticToRealFilter = relationships
            .Where(r => !string.IsNullOrEmpty(r.InverseName))
            .ToDictionary(r => I3xProjectors.SynthesizeReverseOf(r.Uri), r => reverseOfByType[r.Uri], StringComparer.Ordinal);

        var items = new List<I3xBulkItem<List<I3xRelatedObjectResult>>>();
        var anyFailed = false;

        foreach (var elementId in request.ElementIds)
        {
            if (IsDomainRootInScope(scope, elementId, out var domain))
            {
                var rootChildren = await DomainRootChildrenAsync(scope, sender, domain, containment, ct);
                var domainRootResults = rootChildren
                    .Select(childId => instanceIndex.GetValueOrDefault(childId))
                    .Where(child => child is not null)
                    .Select(child => new I3xRelatedObjectResult(
                        "HasChildren",
                        ProjectInstanceInScope(child!, request.IncludeMetadata, parentOf, childrenOf)))
                    .ToList();

                if (!string.IsNullOrEmpty(request.RelationshipType))
                {
                    domainRootResults = domainRootResults
                        .Where(x => string.Equals(x.SourceRelationship, request.RelationshipType, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                items.Add(new I3xBulkItem<List<I3xRelatedObjectResult>>(
                    Success: true,
                    ElementId: elementId,
                    Result: domainRootResults,
                    Error: null));
                continue;
            }

            // The element may be an instance or a Domain root. Anything else is an error result.
            var elementRef = ResolveRef(scope, elementId);
            var result = elementRef is { } er
                ? await sender.Send(new GetInstanceRelationshipsQuery(scope.Branch, er.Domain, er.BareId, "both"), ct)
                : Result.Failure<InstanceRelationshipsResponse>(Error.NotFound);

            if (result.IsFailure)
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<List<I3xRelatedObjectResult>>(
                    Success: false,
                    ElementId: elementId,
                    Result: null,
                    Error: new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Object '{elementId}' was not found.")));
                continue;
            }

            // Edge targets are bare ids within the object's own domain.
            var edgeDomain = elementRef!.Value.Domain;
            var instanceOf = (string bareTargetId) => instanceIndex.GetValueOrDefault(Canonical(scope, edgeDomain, bareTargetId));

            // The response name of each relationship is its reverse (spec §5.1.5.2).
            var related = I3xProjectors.ProjectRelatedObjects(result.Value.Items, instanceOf,
                typeUri => reverseOfByType.TryGetValue(typeUri, out var reverse)
                    ? reverse
                    : I3xProjectors.SynthesizeReverseOf(typeUri),
                request.IncludeMetadata);

            // Each related object carries its parent and hierarchy from the whole loaded scope.
            related = related.Select(x => x with
            {
                Object = x.Object with
                {
                    ParentId = parentOf.GetValueOrDefault(x.Object.ElementId),
                    Metadata = x.Object.Metadata is { } objectMetadata
                        ? objectMetadata with
                        {
                            Relationships = I3xProjectors.HierarchyRelationships(
                                parentOf.GetValueOrDefault(x.Object.ElementId),
                                childrenOf[x.Object.ElementId].ToList())
                        }
                        : null
                }
            }).ToList();

            // Instance-to-instance hierarchy (HasParent/HasChildren) comes from the stored
            // containment edges.
            var hierarchy = new List<I3xRelatedObjectResult>();
            foreach (var rel in result.Value.Items)
            {
                if (!containment.Contains(rel.RelationshipTypeUri))
                    continue;

                if (rel.Direction == "outgoing"
                    && instanceOf(rel.TargetElementId) is { } child)
                {
                    hierarchy.Add(new I3xRelatedObjectResult(
                        "HasChildren",
                        ProjectInstanceInScope(child, request.IncludeMetadata, parentOf, childrenOf)));
                }
                else if (rel.Direction == "incoming"
                    && instanceOf(rel.SourceElementId) is { } parent)
                {
                    hierarchy.Add(new I3xRelatedObjectResult(
                        "HasParent",
                        ProjectInstanceInScope(parent, request.IncludeMetadata, parentOf, childrenOf)));
                }
            }

            // The element is a root when no incoming containment edge exists. A root then gets its
            // domain root as a synthetic HasParent entry, inserted first so the tree parent leads
            // the list.
            var isRoot = !result.Value.Items.Any(e =>
                e.Direction == "incoming" && containment.Contains(e.RelationshipTypeUri));
            if (isRoot)
            {
                // For roots, also prepend HasParent with the synthetic parent Domain.
                hierarchy.Insert(0, new I3xRelatedObjectResult(
                    "HasParent",
                    await ProjectDomainRootAsync(scope, sender, edgeDomain, containment, request.IncludeMetadata, ct)));
            }

            // Hierarchy entries come first, then the declared relationships. The optional
            // relationshipType filter is applied after this merge, so it can select HasParent and
            // HasChildren entries as well.
            related = hierarchy.Concat(related).ToList();

            if (!string.IsNullOrEmpty(request.RelationshipType))
            {
                // Accept the synthesized reverseOf name as a filter and resolve it to the real type.
                var filter = syntheticToRealFilter.GetValueOrDefault(request.RelationshipType, request.RelationshipType);
                related = related
                    .Where(x => string.Equals(x.SourceRelationship, filter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            items.Add(new I3xBulkItem<List<I3xRelatedObjectResult>>(
                Success: true,
                ElementId: elementId,
                Result: related.ToList(),
                Error: null));
        }

        return Results.Json(new I3xBulkResult<List<I3xRelatedObjectResult>>(Success: !anyFailed, Results: items, Error: null));
    }

    /// <summary>
    /// Composition-aware current values (§5.4.2). For each element, its own last-known values come
    /// from the instance values query. If the element is a composition, the component tree is
    /// traversed breadth-first up to <c>maxDepth</c> levels and every node's own values are folded
    /// in under <c>value.components</c>.
    /// </summary>
    private static async Task<IResult> PostObjectsValue(
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xGetObjectValueRequest request,
        CancellationToken ct)
    {
        if (request is null || request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("elementIds must be a non-empty array.", StatusCodes.Status400BadRequest);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        // The server's cap (MaxCompositionDepth) applies to every maxDepth request.
        var serverCap = Math.Max(1, cfg.MaxCompositionDepth);

        var relationshipsResult = await LoadRelationshipsAsync(scope, sender, ct);
        if (relationshipsResult.IsFailure)
            return await I3xReadError(relationshipsResult.Error, scope, cfg, sender, ct);

        var componentTypes = CompositionTypes();

        // Per-request memoisation: a child point shared by several compositions is still fetched
        // once, not once per composition.
        var valuesCache = new Dictionary<string, InstanceValuesResponse>(StringComparer.Ordinal);
        var childrenCache = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        async Task<InstanceValuesResponse?> getOwnValues(string id)
        {
            if (valuesCache.TryGetValue(id, out var cached))
                return cached;

            InstanceValuesResponse? values = null;
            if (ResolveRef(scope, id) is { } r)
            {
                var fetched = await sender.Send(new GetInstanceValuesQuery(scope.Branch, r.Domain, r.BareId), ct);
                values = fetched.IsSuccess ? fetched.Value : null;
            }

            // A failed or unresolvable lookup caches null as well. The null-forgiving store is
            // therefore intended, and callers replace null with an empty values response.
            return valuesCache[id] = values!;
        }

        async Task<IReadOnlyList<string>> getComponentChildren(string id)
        {
            if (childrenCache.TryGetValue(id, out var cached))
                return cached;

            // Domain roots can never have a component child.
            if (IsDomainRootInScope(scope, id, out _))
                return childrenCache[id] = [];

            var children = ResolveRef(scope, id) is { } r
                ? await ResolveComponentChildrenAsync(scope, sender, componentTypes, r.Domain, r.BareId, ct)
                : [];
            return childrenCache[id] = children;
        }

        var items = new List<I3xBulkItem<I3xCurrentValueResult>>();
        var anyFailed = false;
        var anyTruncated = false;

        foreach (var elementId in request.ElementIds)
        {
            // A Domain root has no values of its own. It gets an empty success so that it can
            // still pass through the composition builder.
            var isContainer = IsDomainRootInScope(scope, elementId, out _);
            var rootRef = isContainer ? null : ResolveRef(scope, elementId);
            var ownResult = isContainer
                ? Result.Success(new InstanceValuesResponse(Array.Empty<PropertyValueRecord>()))
                : rootRef is { } or0
                    ? await sender.Send(new GetInstanceValuesQuery(scope.Branch, or0.Domain, or0.BareId), ct)
                    : Result.Failure<InstanceValuesResponse>(Error.EntityNotFound("Object", elementId));

            if (ownResult.IsFailure)
            {
                anyFailed = true;
                // Only a NotFound error maps to 404. Any other failure is reported per item as a
                // 500, carrying the query's message.
                var notFound = ownResult.Error.ErrorCode == ErrorType.NotFound;
                items.Add(new I3xBulkItem<I3xCurrentValueResult>(
                    Success: false, ElementId: elementId,
                    Result: null,
                    Error: new I3xErrorDetail(
                        notFound ? "Not Found" : "Internal Server Error",
                        notFound ? StatusCodes.Status404NotFound : StatusCodes.Status500InternalServerError,
                        ownResult.Error.Message)));
                continue;
            }

            // The root's values were already fetched above. Storing them under the canonical id
            // stops getOwnValues from fetching them a second time when the walk begins at the
            // root.
            var cachedRootId = isContainer ? elementId : Canonical(scope, rootRef!.Value);
            valuesCache[cachedRootId] = ownResult.Value;
            var (value, truncated) = await BuildCompositionValueAsync(
                cachedRootId, request.MaxDepth, serverCap,
                getOwnValues, getComponentChildren);
            if (truncated)
                anyTruncated = true;
            items.Add(new I3xBulkItem<I3xCurrentValueResult>(
                Success: true, ElementId: elementId, Result: value, Error: null));
        }

        // Partial results (§5.4.2): the per-element items carry every value gathered within the
        // server's depth, and 206 signals the part left unexpanded.
        if (anyTruncated)
        {
            var truncatedDetail = new I3xErrorDetail(
                "Partial Content",
                StatusCodes.Status206PartialContent,
                "The composition tree was truncated at the server's maximum depth. "
                    + "Re-request the returned component elementIds to retrieve the remaining values.");

            return Results.Json(
                new I3xBulkResult<I3xCurrentValueResult>(Success: !anyFailed, Results: items, Error: truncatedDetail),
                statusCode: StatusCodes.Status206PartialContent);
        }

        return Results.Json(new I3xBulkResult<I3xCurrentValueResult>(Success: !anyFailed, Results: items, Error: null));
    }

    /// <summary>
    /// Walks an element's composition children level by level; per-request memoisation (in the
    /// delegates) means overlapping components are fetched only once.
    /// </summary>
    private static async Task<(I3xCurrentValueResult Value, bool Truncated)> BuildCompositionValueAsync(
        string rootElementId,
        int maxDepth,
        int serverMaxDepth,
        Func<string, Task<InstanceValuesResponse?>> getOwnValues,
        Func<string, Task<IReadOnlyList<string>>> getComponentChildren)
    {
        // Root's own values.
        var rootOwn = await getOwnValues(rootElementId)
            ?? new InstanceValuesResponse(Array.Empty<PropertyValueRecord>());
        var rootVqt = I3xProjectors.ProjectValues(rootOwn);

        var children = await getComponentChildren(rootElementId);
        var isComposition = children.Count > 0;

        // maxDepth semantics (§5.4.2): 0 means "the server's maximum"; negative values are
        // clamped to 1 (root only); the effective request is capped at the server maximum.
        var serverCap = Math.Max(1, serverMaxDepth);
        var requested = maxDepth < 0 ? 1 : maxDepth;
        // Examples: maxDepth 0 gives int.MaxValue component levels, bounded below by the server
        // cap. maxDepth 1 or any negative value gives 0 levels, so only the root is returned.
        // maxDepth 3 gives 2 levels of components below the root.
        var componentLevels = requested == 0 ? int.MaxValue : requested - 1;
        if (componentLevels <= 0)
            return (rootVqt with { IsComposition = isComposition, Components = null }, false);

        var effectiveLevels = Math.Min(componentLevels, serverCap);
        // Truncation is flagged when the server's cap (not the client's) is the binding limit.
        var serverIsBinding = componentLevels > serverCap;

        var components = new Dictionary<string, I3xVqt>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal) { rootElementId };
        var truncated = false;

        // The visited set is seeded with the root and updated through visited.Add, so a cycle in
        // the component edges, or a child reachable by two paths, is expanded once and cannot loop
        // forever.
        var frontier = children.Where(visited.Add).ToList();
        var level = 1;

        while (frontier.Count > 0 && level <= effectiveLevels)
        {
            var next = new List<string>();

            foreach (var childId in frontier)
            {
                var own = await getOwnValues(childId)
                    ?? new InstanceValuesResponse(Array.Empty<PropertyValueRecord>());
                var childVqt = I3xProjectors.ProjectValues(own);
                components[childId] = new I3xVqt(childVqt.Value, childVqt.Quality, childVqt.Timestamp);

                var grandChildren = await getComponentChildren(childId);
                if (grandChildren.Count == 0)
                    continue;

                // Grandchildren are queued only while another level remains. On the last level,
                // the children that still have components are exactly what was left unexpanded,
                // which is why only that case can raise the truncated flag.
                if (level < effectiveLevels)
                {
                    foreach (var grandId in grandChildren)
                    {
                        if (visited.Add(grandId))
                            next.Add(grandId);
                    }
                }
                else if (serverIsBinding)
                {
                    truncated = true;
                }
            }

            frontier = next;
            level++;
        }

        return (rootVqt with { IsComposition = isComposition, Components = components.Count > 0 ? components : null }, truncated);
    }

    /// <summary>
    /// Bulk history read (§5.4.3) over an explicit start/end window. Unknown or
    /// malformed ids yield per-object error items and an overall failure flag.
    /// </summary>
    private static async Task<IResult> PostObjectsHistory(
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xGetObjectHistoryRequest request,
        CancellationToken ct)
    {
        if (request is null || request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("elementIds must be a non-empty array.", StatusCodes.Status400BadRequest);

        if (!I3xRfc3339.TryParse(request.StartTime, out var start))
            return I3xError("startTime is required and must be an RFC3339 timestamp.", StatusCodes.Status400BadRequest);
        if (!I3xRfc3339.TryParse(request.EndTime, out var end))
            return I3xError("endTime is required and must be an RFC3339 timestamp.", StatusCodes.Status400BadRequest);
        // Equal start and end times are accepted as a zero-width window.
        if (start > end)
            return I3xError("startTime must not be after endTime.", StatusCodes.Status400BadRequest);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var allResult = await LoadInstancesAsync(scope, sender, null, null, ct);
        if (allResult.IsFailure)
            return await I3xReadError(allResult.Error, scope, cfg, sender, ct);
        var knownIds = allResult.Value.Items.Select(i => i.ElementId).ToHashSet(StringComparer.Ordinal);

        // Resolved once for the whole request.
        var componentTypes = CompositionTypes();

        var items = new List<I3xBulkItem<I3xHistoricalValueResult>>(request.ElementIds.Count);
        var anyFailed = false;
        var truncatedIds = new List<string>();

        // The per-request cap comes from the server configuration, falling back to its default.
        var cap = opts.Value.MaxHistoryValues > 0 ? opts.Value.MaxHistoryValues : new I3xOptions().MaxHistoryValues;

        foreach (var elementId in request.ElementIds)
        {
            // A Domain root has no own history; it is answered with GoodNoData rather than an
            // unknown-object error.
            if (IsDomainRootInScope(scope, elementId, out _))
            {
                items.Add(new I3xBulkItem<I3xHistoricalValueResult>(
                    Success: true,
                    ElementId: elementId,
                    Result: new I3xHistoricalValueResult(false, [I3xProjectors.GoodNoDataVqt(end)]),
                    Error: null));
                continue;
            }

            var r = ResolveRef(scope, elementId);
            var canonical = r is { } cr ? Canonical(scope, cr) : elementId;
            // An id is checked against the loaded instance set before any history query, so a
            // resolvable but nonexistent id is reported as not found without a query.
            if (r is null || !knownIds.Contains(canonical))
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<I3xHistoricalValueResult>(
                    Success: false,
                    ElementId: elementId,
                    Result: null,
                    Error: new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Object '{elementId}' was not found.")));
                continue;
            }

            var result = await sender.Send(new GetInstanceHistoryQuery(scope.Branch, r.Value.Domain, r.Value.BareId, start.Ticks, end.Ticks), ct);
            if (result.IsFailure)
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<I3xHistoricalValueResult>(
                    Success: false,
                    ElementId: elementId,
                    Result: null,
                    Error: new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Object '{elementId}' was not found.")));
                continue;
            }

            var isComposition = (await ResolveComponentChildrenAsync(scope, sender, componentTypes, r.Value.Domain, r.Value.BareId, ct)).Count > 0;
            var (history, truncated) = I3xProjectors.ProjectHistoryBounded(result.Value, start, end, cap);
            if (truncated)
                truncatedIds.Add(elementId);
            items.Add(new I3xBulkItem<I3xHistoricalValueResult>(
                Success: true,
                ElementId: elementId,
                Result: history with { IsComposition = isComposition },
                Error: null));
        }

        // A cut history is signalled once for the whole response with 206 Partial Content.
        if (truncatedIds.Count > 0)
        {
            var truncatedDetail = new I3xErrorDetail(
                "Partial Content",
                StatusCodes.Status206PartialContent,
                $"The history of {string.Join(", ", truncatedIds)} was cut at the server's limit of {cap} values, keeping the earliest. "
                    + "Request again from the last timestamp returned, or ask for a narrower range.");

            return Results.Json(
                new I3xBulkResult<I3xHistoricalValueResult>(Success: !anyFailed, Results: items, Error: truncatedDetail),
                statusCode: StatusCodes.Status206PartialContent);
        }

        return Results.Json(new I3xBulkResult<I3xHistoricalValueResult>(Success: !anyFailed, Results: items, Error: null));
    }

    // ── Explorer (POST) ─────────────────────────────────────────────────────

    private static async Task<IResult> PostObjectTypesQuery(
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xGetObjectTypesByIdRequest request,
        CancellationToken ct)
    {
        if (request is null || request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("elementIds must be a non-empty array.", StatusCodes.Status400BadRequest);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var nodesResult = await LoadNodesAsync(scope, sender, ct);
        if (nodesResult.IsFailure)
            return await I3xReadError(nodesResult.Error, scope, cfg, sender, ct);

        var visible = VisibleNodes(nodesResult.Value).ToDictionary(n => n.Uri, StringComparer.Ordinal);

        var (items, anyFailed) = I3xProjectors.ResolveBulkObjectTypes(
            visible,
            request.ElementIds,
            nodesResult.Value.ToDictionary(n => n.Uri, StringComparer.Ordinal));

        // Resolve the synthetic Domain root type: failed "Domain" items are replaced with it,
        // mirroring GetObjectTypes.
        var withDomain = new List<I3xBulkItem<I3xObjectType>>();
        // Only a failed item named "Domain", in any letter case, is replaced. A real node whose
        // URI is "Domain" and that resolved successfully is kept unchanged.
        withDomain.AddRange(items.Select(item => !item.Success
            && string.Equals(item.ElementId, "Domain", StringComparison.OrdinalIgnoreCase)
            ? new I3xBulkItem<I3xObjectType>(true, item.ElementId, I3xProjectors.DomainObjectType(), null)
            : item));
        items = withDomain;
        // The failure flag is recomputed because the replacement step may have turned every failed
        // item into a success.
        anyFailed = items.Any(x => !x.Success);

        return Results.Json(new I3xBulkResult<I3xObjectType>(Success: !anyFailed, Results: items, Error: null));
    }

    private static async Task<IResult> PostRelationshipTypesQuery(
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xGetRelationshipTypesByIdRequest request,
        CancellationToken ct)
    {
        if (request is null || request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("elementIds must be a non-empty array.", StatusCodes.Status400BadRequest);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        var relsResult = await LoadRelationshipsAsync(scope, sender, ct);
        if (relsResult.IsFailure)
            return await I3xReadError(relsResult.Error, scope, cfg, sender, ct);

        var visible = VisibleRelationships(relsResult.Value).ToDictionary(r => r.Uri, StringComparer.Ordinal);

        var (items, anyFailed) = I3xProjectors.ResolveBulkRelationshipTypes(visible, request.ElementIds);

        // Resolve the built-in relationship types Atlas emits on trees and related-object lists:
        // failed items naming one of them are replaced with it.
        var synthetic = I3xProjectors.SyntheticRelationshipTypes()
            .ToDictionary(t => t.ElementId, StringComparer.OrdinalIgnoreCase);
        var resolved = new List<I3xBulkItem<I3xRelationshipType>>();
        // The synthetic lookup ignores letter case, so a client spelling such as "haschildren"
        // resolves to the built-in type. The echoed ElementId keeps the client's own spelling.
        resolved.AddRange(items.Select(item => !item.Success && synthetic.TryGetValue(item.ElementId, out var type)
            ? new I3xBulkItem<I3xRelationshipType>(true, item.ElementId, type, null)
            : item));
        items = resolved;
        anyFailed = items.Any(x => !x.Success);

        return Results.Json(new I3xBulkResult<I3xRelationshipType>(Success: !anyFailed, Results: items, Error: null));
    }

    // ── iv. History update / value write (not supported) ────────────────────

    /// <summary>
    /// Value write (§5.5.1). Registered under the PUT verb so clients see the spec method, but
    /// answers 501 Not Implemented: Atlas accepts no value writes over the i3X surface.
    /// </summary>
    private static IResult PutObjectsValue(I3xUpdateObjectValueRequest request)
    {
        return I3xNotImplemented("PUT /objects/value is not supported. Atlas does not accept value writes over the i3X surface (capabilities.update.current = false).");
    }

    /// <summary>
    /// Bulk history write (§5.5.3). Registered under the PUT verb so clients see the spec
    /// method, but answers 501 Not Implemented: Atlas has no historian write path.
    /// </summary>
    private static IResult PutObjectsHistory(I3xUpdateObjectHistoryRequest request)
    {
        return I3xNotImplemented("PUT /objects/history is not supported. Atlas has no historian write path (capabilities.update.history = false).");
    }

    // ── v. Subscription lifecycle ───────────────────────────────────────────

    private static IResult PostSubscriptions(
        I3xSubscriptionStore store,
        I3xCreateSubscriptionRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ClientId))
            return I3xError("clientId is required.", StatusCodes.Status400BadRequest);

        // An empty or whitespace display name is not validated here; the store accepts what it is
        // given.
        var created = store.Create(request.ClientId, request.DisplayName);

        return Results.Json(new I3xSingleResult<I3xSubscriptionResult>(true,
            new I3xSubscriptionResult(created.ClientId, created.SubscriptionId, created.DisplayName)));
    }

    private static IResult PostSubscriptionsList(
        I3xSubscriptionStore store,
        I3xListSubscriptionsRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ClientId))
            return I3xError("clientId is required.", StatusCodes.Status400BadRequest);

        if (request.SubscriptionIds is null || request.SubscriptionIds.Count == 0)
            return I3xError("at least one subscriptionId is required.", StatusCodes.Status400BadRequest);

        var items = new List<I3xSubscriptionBulkItem<I3xSubscriptionDetail>>();
        var anyFailed = false;

        foreach (var subscriptionId in request.SubscriptionIds)
        {
            // TryGet is given both ids, so a subscription is reachable only through the client id
            // that created it.
            var state = store.TryGet(subscriptionId, request.ClientId);
            if (state is null)
            {
                anyFailed = true;
                items.Add(new I3xSubscriptionBulkItem<I3xSubscriptionDetail>(
                    Success: false,
                    SubscriptionId: subscriptionId,
                    Result: null,
                    Error: new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Subscription '{subscriptionId}' was not found.")));
                continue;
            }

            var monitored = state.Items
                .Select(kv => new I3xMonitoredObject(kv.Key, kv.Value.MaxDepth))
                .ToList();

            items.Add(new I3xSubscriptionBulkItem<I3xSubscriptionDetail>(
                Success: true,
                SubscriptionId: subscriptionId,
                Result: new I3xSubscriptionDetail(state.SubscriptionId, state.DisplayName, monitored),
                Error: null));
        }

        return Results.Json(new I3xSubscriptionBulkResult<I3xSubscriptionDetail>(Success: !anyFailed, Results: items));
    }

    private static IResult PostSubscriptionsDelete(
        I3xSubscriptionStore store,
        I3xDeleteSubscriptionsRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ClientId))
            return I3xError("clientId is required.", StatusCodes.Status400BadRequest);

        if (request.SubscriptionIds is null || request.SubscriptionIds.Count == 0)
            return I3xError("at least one subscriptionId is required.", StatusCodes.Status400BadRequest);

        var items = new List<I3xSubscriptionBulkItem<object>>();
        var anyFailed = false;

        foreach (var subscriptionId in request.SubscriptionIds)
        {
            // A subscription already deleted, or owned by another client, is reported as not found
            // per item and does not stop the rest of the request.
            if (store.TryDelete(subscriptionId, request.ClientId))
            {
                items.Add(new I3xSubscriptionBulkItem<object>(
                    Success: true, SubscriptionId: subscriptionId, Result: null, Error: null));
            }
            else
            {
                anyFailed = true;
                items.Add(new I3xSubscriptionBulkItem<object>(
                    Success: false,
                    SubscriptionId: subscriptionId,
                    Result: null,
                    Error: new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Subscription '{subscriptionId}' was not found.")));
            }
        }

        return Results.Json(new I3xSubscriptionBulkResult<object>(Success: !anyFailed, Results: items));
    }

    // ── vi. Subscription monitoring ─────────────────────────────────────────

    private static async Task<IResult> PostSubscriptionsRegister(
        I3xSubscriptionStore store,
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xRegisterObjectsRequest request,
        CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ClientId) || string.IsNullOrWhiteSpace(request.SubscriptionId))
            return I3xError("clientId and subscriptionId are required.", StatusCodes.Status400BadRequest);

        if (request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("at least one elementId is required.", StatusCodes.Status400BadRequest);

        var state = store.TryGet(request.SubscriptionId, request.ClientId);
        if (state is null)
            return I3xError($"Subscription '{request.SubscriptionId}' was not found.", StatusCodes.Status404NotFound);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        // Registration is validated up front: both an instance id and a Domain root id are complete
        // elements, so an id that names nothing is reported per element instead of silently never
        // producing updates.
        var knownIds = await ResolveKnownElementIdsAsync(scope, sender, ct);
        if (knownIds is null)
            return I3xError("The address space could not be read, so the elements cannot be registered.",
                StatusCodes.Status500InternalServerError);

        var items = new List<I3xBulkItem<object>>(request.ElementIds.Count);
        var anyFailed = false;

        foreach (var elementId in request.ElementIds)
        {
            // Ids are compared in canonical domain-qualified form. A bare id counts only when the
            // scope has exactly one domain, but the id is stored exactly as the client sent it, so
            // a later sync resolves it again against the scope at that time.
            if (knownIds.Contains(ResolveRef(scope, elementId) is { } r ? Canonical(scope, r) : elementId))
            {
                // Registration is done one element at a time, and only for validated ids, so a
                // single unknown id does not block the others in the same request.
                store.Register(request.SubscriptionId, request.ClientId, [elementId], request.MaxDepth);
                items.Add(new I3xBulkItem<object>(true, elementId, null, null));
            }
            else
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<object>(
                    false, elementId, null,
                    new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Object '{elementId}' was not found.")));
            }
        }

        return Results.Json(new I3xBulkResult<object>(Success: !anyFailed, Results: items, Error: null));
    }

    private static async Task<IResult> PostSubscriptionsUnregister(
        I3xSubscriptionStore store,
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xUnregisterObjectsRequest request,
        CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ClientId) || string.IsNullOrWhiteSpace(request.SubscriptionId))
            return I3xError("clientId and subscriptionId are required.", StatusCodes.Status400BadRequest);

        if (request.ElementIds is null || request.ElementIds.Count == 0)
            return I3xError("at least one elementId is required.", StatusCodes.Status400BadRequest);

        if (store.TryGet(request.SubscriptionId, request.ClientId) is null)
            return I3xError($"Subscription '{request.SubscriptionId}' was not found.", StatusCodes.Status404NotFound);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        // An id that is not currently monitored is not-found, except for ids the server knows -
        // those no-op with success.
        var knownIds = await ResolveKnownElementIdsAsync(scope, sender, ct);

        var items = new List<I3xBulkItem<object>>(request.ElementIds.Count);
        var anyFailed = false;

        foreach (var elementId in request.ElementIds)
        {
            // The || operator binds looser than &&, so success means either the element was
            // actually unregistered, or the id is known to the server. A known but unmonitored id
            // is treated as a successful no-op. When knownIds is null, only a real unregistration
            // can succeed.
            if (store.TryUnregister(request.SubscriptionId, request.ClientId, elementId)
                || knownIds is not null
                && knownIds.Contains(ResolveRef(scope, elementId) is { } r ? Canonical(scope, r) : elementId))
            {
                items.Add(new I3xBulkItem<object>(true, elementId, null, null));
            }
            else
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<object>(
                    false, elementId, null,
                    new I3xErrorDetail("Not Found", StatusCodes.Status404NotFound, $"Object '{elementId}' was not found.")));
            }
        }

        return Results.Json(new I3xBulkResult<object>(Success: !anyFailed, Results: items, Error: null));
    }

    // ── vii. Subscription streaming ─────────────────────────────────────────

    /// <summary>
    /// Polls/syncs the subscription queue and acknowledges batches. Atlas is polling-only: each
    /// watched element's current values are read on every sync and handed to the store, which
    /// queues them as sequence-numbered batches that this endpoint returns.
    ///
    /// Acknowledgement semantics, per spec:
    ///   - <c>lastSequenceNumber: -1</c> clears all pending batches for the subscription.
    ///   - <c>lastSequenceNumber: N</c> acknowledges all batches with <c>sequenceNumber &lt;= N</c>.
    /// </summary>
    private static async Task<IResult> PostSubscriptionsSync(
        I3xSubscriptionStore store,
        IOptions<I3xOptions> opts,
        ISender sender,
        I3xSyncRequest request,
        CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ClientId) || string.IsNullOrWhiteSpace(request.SubscriptionId))
            return I3xError("clientId and subscriptionId are required.", StatusCodes.Status400BadRequest);

        var state = store.TryGet(request.SubscriptionId, request.ClientId);
        if (state is null)
            return I3xError($"Subscription '{request.SubscriptionId}' was not found.", StatusCodes.Status404NotFound);

        var cfg = opts.Value;

        var scopeResult = await ResolveScopeAsync(cfg, sender, ct);
        if (scopeResult.IsFailure)
            return I3xConfigError(scopeResult.Error);
        var scope = scopeResult.Value;

        // The watched ids are copied first, so a registration that changes the items during the
        // awaits below does not affect this loop.
        var roots = state.Items.Keys.ToList();

        var readings = new List<I3xPolledReading>(roots.Count);
        foreach (var elementId in roots)
        {
            var r = ResolveRef(scope, elementId);
            var values = r is not null
                ? await sender.Send(new GetInstanceValuesQuery(scope.Branch, r.Value.Domain, r.Value.BareId), ct)
                : Result.Failure<InstanceValuesResponse>(Error.EntityNotFound("Object", elementId));

            // An element without readable values contributes a GoodNoData reading.
            if (values.IsFailure)
            {
                readings.Add(new I3xPolledReading(
                    new I3xSyncUpdate(elementId, null, "GoodNoData", UtcNow())));
                continue;
            }

            // One retrieval serves the queued value (value/quality/timestamp); the store compares it
            // with the element's last delivered reading to decide whether it is queued.
            var vqt = I3xProjectors.ProjectValues(values.Value);
            // The timestamp came from the data source when any property carries one; otherwise it is
            // wall-clock and does not count as a change on its own.
            var timestampIsSource = values.Value.Items.Any(item => item.Timestamp is not null);

            readings.Add(new I3xPolledReading(
                new I3xSyncUpdate(elementId, vqt.Value, vqt.Quality, vqt.Timestamp), TimestampIsSource: timestampIsSource));
        }

        // Sync performs three steps in one call: it acknowledges up to LastSequenceNumber,
        // enqueues these readings and returns what is pending. A null result means the
        // subscription disappeared between the earlier TryGet and this call.
        var dequeued = store.Sync(request.SubscriptionId, request.ClientId, request.LastSequenceNumber, readings);
        if (dequeued is null)
            return I3xError($"Subscription '{request.SubscriptionId}' was not found.", StatusCodes.Status404NotFound);

        var batches = dequeued.Value.Batches
            .Select(b => new I3xSyncBatch(b.SequenceNumber, b.Updates))
            .ToList();

        // Dropped batches are reported with a 206 status, but the batches still queued are
        // returned in the body.
        if (dequeued.Value.UpdatesDropped)
        {
            var serverFault = new I3xErrorDetail(
                "Updates dropped due to queue overflow",
                StatusCodes.Status206PartialContent,
                $"Updates were dropped from the subscription queue. The server limit is {store.MaxPendingBatches} batches.");

            return Results.Json(
                new I3xSyncResponse(true, batches, serverFault),
                statusCode: StatusCodes.Status206PartialContent);
        }

        return Results.Json(new I3xSyncResponse(true, batches, null));
    }

    /// <summary>
    /// SSE streaming is not supported; polling (POST /subscriptions/sync) is used instead.
    /// </summary>
    private static IResult PostSubscriptionsStream(I3xStreamRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ClientId) || string.IsNullOrWhiteSpace(request.SubscriptionId))
            return I3xError("clientId and subscriptionId are required.", StatusCodes.Status400BadRequest);

        return I3xNotImplemented("POST /subscriptions/stream is not supported. Atlas is polling-only — use POST /subscriptions/sync instead (capabilities.subscribe.stream = false).");
    }

    // ── Projection helpers ──────────────────────────────────────────────────

    private static bool IsHiddenLibrary(string? name)
        => !string.IsNullOrEmpty(name) && HiddenLibraries.Contains(name);

    /// <summary>
    /// Resolves the scope of the i3X surface.
    ///
    /// I3xOptions.Domain unset (the default): the scope is every domain and every library that is
    /// not hidden, on the configured branch.
    ///
    /// I3xOptions.Domain set: the scope is that single domain, with no libraries, and is pinned.
    /// </summary>
    private static async Task<Result<I3xScope>> ResolveScopeAsync(
        I3xOptions cfg,
        ISender sender,
        CancellationToken ct)
    {
        // A configured domain is taken as given, with no existence check. A wrong name first shows
        // up as a domain-not-found error on the first read, which I3xReadError explains.
        if (!string.IsNullOrWhiteSpace(cfg.Domain))
        {
            return Result.Success(new I3xScope(
                cfg.Branch,
                new[] { cfg.Domain },
                Array.Empty<string>(),
                true));
        }

        var domainsResult = await sender.Send(new GetAllDomainsQuery(null), ct);
        if (domainsResult.IsFailure)
            return Result.Failure<I3xScope>(domainsResult.Error);

        var librariesResult = await sender.Send(new GetAllLibrariesQuery(null), ct);
        if (librariesResult.IsFailure)
            return Result.Failure<I3xScope>(librariesResult.Error);

        var branch = cfg.Branch;

        // Sorting by ordinal order makes the scope's domain order stable. The first domain is
        // reported by I3xReadError, and Domains[0] is the target of bare ids in a single-domain
        // scope.
        var domains = domainsResult.Value
            .Select(d => d.Name)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        IReadOnlyList<string> domainsList = domains;

        // Atlas-core stays readable through the API but is not advertised on the i3X surface.
        var libraries = librariesResult.Value
            .Select(l => l.Name)
            .Where(n => !IsHiddenLibrary(n))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        IReadOnlyList<string> librariesList = libraries;

        return Result.Success(new I3xScope(branch, domainsList, librariesList, false));
    }

    /// <summary>
    /// Loads the node definitions of every in-scope Domain and Library.
    /// </summary>
    /// <remarks>
    /// The result is keyed on the node URI, so a node loaded from more than one source appears once.
    ///
    /// A library that fails to load is skipped rather than failing the request, and so is a domain
    /// unless the scope is pinned to it.
    /// </remarks>
    private static async Task<Result<IReadOnlyList<NodeDefinition>>> LoadNodesAsync(
        I3xScope scope,
        ISender sender,
        CancellationToken ct)
    {
        var byUri = new Dictionary<string, NodeDefinition>(StringComparer.Ordinal);

        foreach (var domain in scope.Domains)
        {
            var result = await sender.Send(new GetDomainNodesQuery(domain, scope.Branch), ct);

            if (result.IsFailure)
            {
                // Unpinned, a domain that cannot be read is skipped, so its types simply disappear
                // from the result. Pinned, that domain is the whole scope, so its failure is the
                // answer.
                if (!scope.IsPinned)
                    continue;

                return Result.Failure<IReadOnlyList<NodeDefinition>>(result.Error);
            }

            // TryAdd keeps the first definition of each URI. Domains are visited before libraries,
            // so a domain's definition takes priority over a library definition with the same URI.
            foreach (var n in result.Value)
                byUri.TryAdd(n.Uri, n);
        }

        foreach (var library in scope.Libraries)
        {
            var result = await sender.Send(new GetLibraryNodesQuery(library, scope.Branch), ct);

            if (result.IsFailure)
                continue;

            foreach (var n in result.Value)
                byUri.TryAdd(n.Uri, n);
        }

        // The order is the dictionary's enumeration order, so callers must not rely on it.
        return Result.Success<IReadOnlyList<NodeDefinition>>([.. byUri.Values]);
    }

    /// <summary>
    /// Loads the relationship definitions of every in-scope Domain and Library.
    ///
    /// A library that fails to load is skipped for the same reason as in <see cref="LoadNodesAsync"/>.
    /// </summary>
    private static async Task<Result<IReadOnlyList<RelationshipDefinition>>> LoadRelationshipsAsync(
        I3xScope scope,
        ISender sender,
        CancellationToken ct)
    {
        var byUri = new Dictionary<string, RelationshipDefinition>(StringComparer.Ordinal);

        foreach (var domain in scope.Domains)
        {
            var result = await sender.Send(new GetDomainRelationshipsQuery(domain, scope.Branch), ct);

            if (result.IsFailure)
            {
                if (!scope.IsPinned)
                    continue;

                return Result.Failure<IReadOnlyList<RelationshipDefinition>>(result.Error);
            }

            foreach (var r in result.Value)
                byUri.TryAdd(r.Uri, r);
        }

        foreach (var library in scope.Libraries)
        {
            var result = await sender.Send(new GetLibraryRelationshipsQuery(library, scope.Branch), ct);

            if (result.IsFailure)
                continue;

            foreach (var r in result.Value)
                byUri.TryAdd(r.Uri, r);
        }

        return Result.Success<IReadOnlyList<RelationshipDefinition>>([.. byUri.Values]);
    }

    private static List<NodeDefinition> VisibleNodes(IEnumerable<NodeDefinition> nodes)
        => nodes.Where(n => IsWireVisible(n.Uri, n.SourceLibrary)).ToList();

    private static List<RelationshipDefinition> VisibleRelationships(IEnumerable<RelationshipDefinition> rels)
        => rels.Where(r => IsWireVisible(r.Uri, r.SourceLibrary)).ToList();

    /// <summary>
    /// Vocabulary URIs and hidden-library content are removed from every listing. A hidden library
    /// is still loaded, so its nodes remain available to projections that look them up in the
    /// unfiltered map.
    /// </summary>
    private static bool IsWireVisible(string uri, string? sourceLibrary)
        => !uri.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal)
           && !IsHiddenLibrary(sourceLibrary);

    /// <summary>
    /// Resolves an i3X element id to a domain and bare id against the scope.
    ///
    /// A domain-qualified id names its own domain and resolves only inside the scope. A bare id is
    /// bound to the scope's single domain, and is unresolvable under more than one - it is ambiguous
    /// rather than wrong.
    ///
    /// An id naming a domain outside the scope is rejected outright rather than attributed to a
    /// default, which would disguise a foreign id as a real object with no data.
    /// </summary>
    private static I3xRef? ResolveRef(I3xScope scope, string? elementId)
    {
        if (string.IsNullOrEmpty(elementId))
            return null;

        if (I3xElementId.TryDecodeInstance(elementId, out var domain, out var bareId))
        {
            // A domain-qualified id outside the scope resolves to null and is never reassigned to
            // another domain. Callers treat null as not found.
            return scope.Domains.Contains(domain, StringComparer.Ordinal)
                ? new I3xRef(domain, bareId)
                : null;
        }

        // Bare id: unambiguous only when the scope names exactly one domain.
        return scope.Domains.Count == 1 ? new I3xRef(scope.Domains[0], elementId) : null;
    }

    /// <summary>
    /// True when the id names an in-scope domain's root, so it is a valid value of every
    /// object-producing endpoint even without an instance row.
    /// </summary>
    private static bool IsDomainRootInScope(I3xScope scope, string elementId, out string domain)
        => I3xElementId.TryDecodeDomain(elementId, out domain) && scope.Domains.Contains(domain, StringComparer.Ordinal);

    /// <summary>
    /// Projects an instance for a query response whose hierarchy relationships follow the
    /// containment edges: <c>parentId</c> is the instance's parent element (its domain root for
    /// roots) and, under <c>includeMetadata</c>, the instance's direct children are listed.
    /// </summary>
    private static I3xObjectInstance ProjectInstanceInScope(
        InstanceRecord instance,
        bool includeMetadata,
        IReadOnlyDictionary<string, string> parentOf,
        ILookup<string, string> childrenOf)
        => I3xProjectors.ProjectInstance(
            instance,
            includeMetadata,
            parentOf.GetValueOrDefault(instance.ElementId),
            includeMetadata ? childrenOf[instance.ElementId].ToList() : null);

    /// <summary>
    /// Projects the synthetic root object of a domain; its children are listed only when metadata
    /// is requested.
    /// </summary>
    private static async Task<I3xObjectInstance> ProjectDomainRootAsync(
        I3xScope scope,
        ISender sender,
        string domain,
        IReadOnlyCollection<string> containmentTypes,
        bool includeMetadata,
        CancellationToken ct)
    {
        var children = includeMetadata
            ? await DomainRootChildrenAsync(scope, sender, domain, containmentTypes, ct)
            : null;

        // Without metadata, the children query is skipped completely.
        return I3xProjectors.ProjectDomainRoot(domain, includeMetadata, children);
    }

    /// <summary>
    /// Builds a map from each instance's <c>ElementId</c> to its single parent's <c>ElementId</c>,
    /// derived from the containment relationships. The parents are queried once per domain.
    /// Instances without a containment parent map to their domain's root element.
    /// </summary>
    private static async Task<Dictionary<string, string>> BuildParentMapAsync(
        I3xScope scope,
        ISender sender,
        IReadOnlyList<InstanceRecord> instances,
        IReadOnlyCollection<string> containmentTypes,
        CancellationToken ct)
    {
        var parentOf = new Dictionary<string, string>(StringComparer.Ordinal);

        if (containmentTypes.Count > 0)
        {
            // Group containment edge queries by domain so each domain is queried at most once.
            var byDomain = instances
                .Select(i => ResolveRef(scope, i.ElementId))
                .OfType<I3xRef>()
                .GroupBy(r => r.Domain, r => r.BareId, StringComparer.Ordinal);

            foreach (var domain in byDomain)
            {
                // Each domain is queried at most once, whatever the number of instances. A domain
                // whose query fails is skipped, and its instances then fall back to their domain
                // root below.
                var parentMapResult = await sender.Send(new GetInstanceParentsQuery(scope.Branch, domain.Key, containmentTypes, domain.ToList()), ct);
                if (parentMapResult.IsFailure)
                    continue;

                foreach (var (bareId, parent) in parentMapResult.Value)
                    parentOf[Canonical(scope, domain.Key, bareId)] = Canonical(scope, domain.Key, parent);
            }
        }

        // Instances whose parent was not resolved through relationship edges fall back to the
        // synthetic Domain root element.
        foreach (var i in instances)
        {
            if (parentOf.ContainsKey(i.ElementId))
                continue;

            // An instance whose id cannot be resolved receives no parent entry, so its parentId
            // stays null.
            if (ResolveRef(scope, i.ElementId) is { } r)
                parentOf[i.ElementId] = I3xElementId.ForDomain(r.Domain);
        }

        return parentOf;
    }

    /// <summary>
    /// The composition relationship types. None is declared yet, so the set is empty and no
    /// element is treated as a composition.
    /// </summary>
    private static HashSet<string> CompositionTypes() => new(StringComparer.Ordinal);

    /// <summary>
    /// The instance-to-instance containment types: the URIs of every loaded relationship definition
    /// marked as containment. Empty when the definitions cannot be loaded.
    /// </summary>
    private static async Task<HashSet<string>> ContainmentTypesAsync(I3xScope scope, ISender sender, CancellationToken ct)
    {
        var rels = await LoadRelationshipsAsync(scope, sender, ct);
        return rels.IsSuccess
            ? rels.Value.Where(r => r.IsContainment).Select(r => r.Uri).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Resolves a composition's component children (the targets of its outgoing component edges),
    /// as canonical ids within the same domain.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ResolveComponentChildrenAsync(
        I3xScope scope, ISender sender, IReadOnlyCollection<string> componentTypes,
        string domain, string bareId, CancellationToken ct)
    {
        // CompositionTypes is always empty, so this returns before any query is made. As a result,
        // isComposition is always false and the component walk never runs.
        if (componentTypes.Count == 0)
            return [];

        var result = await sender.Send(new GetInstanceRelationshipsQuery(scope.Branch, domain, bareId, "outgoing"), ct);
        if (result.IsFailure)
            return [];

        return result.Value.Items
            .Where(e => e.Direction == "outgoing" && componentTypes.Contains(e.RelationshipTypeUri))
            .Select(e => Canonical(scope, domain, e.TargetElementId))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns the element ids of a Domain root's direct children: instances with no containment
    /// parent, in the domain.
    /// </summary>
    private static async Task<IReadOnlyList<string>> DomainRootChildrenAsync(
        I3xScope scope,
        ISender sender,
        string domain,
        IReadOnlyCollection<string> containmentTypes,
        CancellationToken ct)
    {
        // One page with a size of int.MaxValue reads all instances of the domain in a single
        // query.
        var all = await sender.Send(new GetDomainInstancesQuery(scope.Branch, domain, null, null, 1, int.MaxValue, false), ct);
        if (all.IsFailure)
            return [];

        var contained = new HashSet<string>(StringComparer.Ordinal);

        if (containmentTypes.Count > 0)
        {
            var parentMapResult = await sender.Send(new GetInstanceParentsQuery(scope.Branch, domain, containmentTypes, all.Value.Items.Select(i => i.ElementId).ToList()), ct);
            // If the parent lookup fails, the result is empty rather than treating every instance
            // as a root. This avoids presenting a whole domain as top-level children when the
            // truth is not known.
            if (parentMapResult.IsFailure)
                return [];

            contained.UnionWith(parentMapResult.Value.Keys);
        }

        // The ids from GetDomainInstancesQuery are bare, so they are qualified here.
        // LoadInstancesAsync does the same, and that is why these ids match its index keys.
        return all.Value.Items.Where(i => !contained.Contains(i.ElementId)).Select(i => Canonical(scope, domain, i.ElementId)).ToList();
    }

    /// <summary>The wire form of a bare id within a domain: <c>&lt;domain&gt;:&lt;locator&gt;</c>.</summary>
    private static string Canonical(I3xScope scope, string domain, string bareId)
        => I3xElementId.ForInstance(domain, bareId);

    private static string Canonical(I3xScope scope, I3xRef r)
        => Canonical(scope, r.Domain, r.BareId);

    private sealed record I3xInstanceIndex(IReadOnlyList<InstanceRecord> Items);

    private static async Task<Result<I3xInstanceIndex>> LoadInstancesAsync(
        I3xScope scope,
        ISender sender,
        string? typeUri,
        bool? roots,
        CancellationToken ct)
    {
        var items = new List<InstanceRecord>();
        Error? lastError = null;
        var failures = 0;

        foreach (var domain in scope.Domains)
        {
            var result = await sender.Send(new GetDomainInstancesQuery(
                scope.Branch,
                domain,
                typeUri,
                roots,
                1,
                int.MaxValue,
                true), ct);

            if (result.IsFailure)
            {
                // A pinned domain is the whole scope, so its error is the whole answer. Across
                // every domain, one branch missing a domain is no reason to fail the others; the
                // error is returned only when no domain could be read at all.
                if (scope.IsPinned)
                    return Result.Failure<I3xInstanceIndex>(result.Error);

                failures++;
                lastError = result.Error;
                continue;
            }

            foreach (var instance in result.Value.Items)
                items.Add(instance with { ElementId = Canonical(scope, domain, instance.ElementId) });
        }

        // Only a total failure is an error. With three domains and one unreadable, the two good
        // ones are returned; with all three unreadable, the last error seen is returned. Because
        // failures > 0 is required, an empty domain list gives an empty success.
        if (failures > 0 && failures == scope.Domains.Count && lastError is not null)
            return Result.Failure<I3xInstanceIndex>(lastError);

        return Result.Success(new I3xInstanceIndex([.. items]));
    }

    /// <summary>
    /// Maps a failed read onto an i3X error response.
    ///
    /// A missing domain is reported as a misconfiguration - the configured domain does not exist on
    /// the configured branch - together with the domains that do exist, rather than with the query's
    /// own wording: the domain was never named in the request.
    /// </summary>
    private static async Task<IResult> I3xReadError(Error error, I3xScope scope, I3xOptions cfg, ISender sender, CancellationToken ct)
    {
        // Only a domain-not-found error receives the misconfiguration explanation. Every other
        // read error is passed on as a 500 with its own message.
        if (!string.Equals(error.Key, DomainNotFoundKey, StringComparison.Ordinal))
            return I3xError(error.Message, StatusCodes.Status500InternalServerError);

        // The first scope domain is reported. Under a pinned scope this is the configured domain;
        // for an unpinned, empty scope the configured value or "(none)" is used.
        var pinned = scope.Domains.Count > 0 ? scope.Domains[0] : cfg.Domain ?? "(none)";

        var domainsResult = await sender.Send(new GetAllDomainsQuery(null), ct);
        var available = domainsResult.IsSuccess
            ? domainsResult.Value.Select(d => d.Name).OrderBy(n => n, StringComparer.Ordinal).ToList()
            : [];

        var detail =
            $"The i3X surface is pinned to Atlas domain '{pinned}' (configured via "
            + $"'I3x:Domain' / environment variable 'I3x__Domain') on branch '{scope.Branch}', "
            + "but no such domain exists on that branch.";

        // The same string under two names is the classic misconfiguration.
        if (string.Equals(pinned, scope.Branch, StringComparison.Ordinal))
            detail += $" Note that '{scope.Branch}' is the Atlas branch, not a domain.";

        detail += available.Count > 0
            ? " Available domains on this server: " + string.Join(", ", available) + ". " +
              "Unset 'I3x:Domain' to expose all of them."
            : " This Atlas repository contains no domains.";

        return I3xError(detail, StatusCodes.Status500InternalServerError);
    }

    /// <summary>
    /// A scope that could not be resolved, reported as a server error with the underlying message.
    /// </summary>
    private static IResult I3xConfigError(Error error)
    {
        return I3xError(error.Message, StatusCodes.Status500InternalServerError);
    }

    /// <summary>
    /// Builds an i3X error response. Unmapped status codes get the title "Error".
    /// </summary>
    private static IResult I3xError(string detail, int statusCode)
    {
        // An unmapped code, such as 206, gets the title "Error".
        var error = statusCode switch
        {
            StatusCodes.Status404NotFound       => "Not Found",
            StatusCodes.Status400BadRequest     => "Bad Request",
            StatusCodes.Status501NotImplemented => "Not Implemented",
            StatusCodes.Status500InternalServerError => "Internal Server Error",
            _ => "Error"
        };

        var body = new
        {
            Success = false,
            Error = new I3xErrorDetail(error, statusCode, detail)
        };

        return Results.Json(body, statusCode: statusCode);
    }

    /// <summary>501 with the spec-native error body.</summary>
    private static IResult I3xNotImplemented(string detail) =>
        I3xError(detail, StatusCodes.Status501NotImplemented);

    // ── Registration bounds ─────────────────────────────────────────────────

    /// <summary>
    /// The scope's readable object ids: every instance keyed by its element id, plus the root ids
    /// of the in-scope domains.
    /// </summary>
    /// <remarks>
    /// Null when the instance read fails.
    /// </remarks>
    private static async Task<HashSet<string>?> ResolveKnownElementIdsAsync(I3xScope scope, ISender sender, CancellationToken ct)
    {
        var all = await LoadInstancesAsync(scope, sender, null, null, ct);
        if (all.IsFailure)
            return null;

        var ids = all.Value.Items.Select(i => i.ElementId).ToHashSet(StringComparer.Ordinal);
        // Domain root ids are added so that a subscription can register a domain root as well as
        // an instance.
        ids.UnionWith(scope.Domains.Select(I3xElementId.ForDomain));
        return ids;
    }

    /// <summary>The current time as an i3X timestamp.</summary>
    private static string UtcNow() => I3xTimestamp.Now();
}
