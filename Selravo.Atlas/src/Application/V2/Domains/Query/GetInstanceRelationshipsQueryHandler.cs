/*
 * Lists the relationships of one runtime instance, taken from the compiled world held in the cache
 * for a branch and domain. The handler fails with an Unexpected error if that domain was never
 * compiled. It fails with NotFound if the element ID is not in the world's URI index. Otherwise it
 * walks the instance's outgoing adjacency, its incoming adjacency, or both, and turns each edge
 * into a record. A record names the source and target URIs, the relationship type and its label,
 * and the edge's own URI when one resolves.
 */
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Query;

// ---------------------------------------------------------------------------
// Response types
// ---------------------------------------------------------------------------

/// <summary>A single relationship (edge) on a runtime instance.</summary>
public sealed record RelationshipRecord(
    /// <summary>Graph edge element identifier (from edge_ids array).</summary>
    string? EdgeElementId,
    /// <summary>Relationship type URI (e.g., "class:related-to").</summary>
    string RelationshipTypeUri,
    /// <summary>Human-readable label for the relationship type.</summary>
    string RelationshipTypeLabel,
    /// <summary>Source instance element identifier.</summary>
    string SourceElementId,
    /// <summary>Target instance element identifier.</summary>
    string TargetElementId,
    /// <summary>"outgoing" or "incoming" relative to the queried instance.</summary>
    string Direction);

/// <summary>The complete set of relationships for a runtime instance.</summary>
public sealed record InstanceRelationshipsResponse(
    IReadOnlyList<RelationshipRecord> Items);

// ---------------------------------------------------------------------------
// Handler
// ---------------------------------------------------------------------------

/// <summary>
/// Returns the outgoing and/or incoming relationships of a runtime instance
/// from the compiled CSR world cache.
/// </summary>
internal sealed class GetInstanceRelationshipsQueryHandler(
    IWorldCache worldCache)
    : IQueryHandler<GetInstanceRelationshipsQuery, InstanceRelationshipsResponse>
{
    /// <summary>
    /// Runs synchronously and wraps every outcome in a completed task; the cancellation token is
    /// not consulted.
    /// </summary>
    public Task<Result<InstanceRelationshipsResponse>> Handle(
        GetInstanceRelationshipsQuery request,
        CancellationToken ct)
    {
        var cached = worldCache.Get(request.Branch, request.Domain);
        if (cached is null)
            return Task.FromResult(Result.Failure<InstanceRelationshipsResponse>(
                new Error("Query.NotCompiled",
                    $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled.",
                    ErrorType.Unexpected)));

        var world = cached.World;

        if (!world.UriToEntityIndex.TryGetValue(request.ElementId, out var entityIdx))
            return Task.FromResult(Result.Failure<InstanceRelationshipsResponse>(
                new Error("Instance.NotFound",
                    $"Instance '{request.ElementId}' was not found in the compiled world for domain '{request.Domain}'.",
                    ErrorType.NotFound)));

        // With "both", outgoing records are added before incoming ones, so callers see that order
        // in Items.
        var direction = NormalizeDirection(request.Direction);
        var items = new List<RelationshipRecord>();

        if (direction is "outgoing" or "both")
        {
            var neighbors = world.GetNeighbors(entityIdx);
            var edgeTypes = world.GetEdgeTypes(entityIdx);
            // The flat EdgeIds array is indexed from this offset, so an offset of 10 and i = 2
            // reads EdgeIds[12] for the third outgoing neighbor.
            var edgeStart = world.NodeOffsets[entityIdx];

            for (var i = 0; i < neighbors.Length; i++)
            {
                // Neighbors whose index has no URI are skipped, so Items can hold fewer records
                // than the instance has edges.
                if (!world.TryGetUri(neighbors[i], out var targetUri) || targetUri is null) continue;

                var relTypeUri = world.GetRelTypeName(edgeTypes[i]);
                var relLabel = ExtractLabel(relTypeUri);

                string? edgeElementId = null;
                var edgeIdRaw = world.EdgeIds[edgeStart + i];
                // A raw edge ID of zero, or one with no URI, leaves EdgeElementId null while the
                // relationship is still reported.
                if (edgeIdRaw != 0 && world.TryGetUri(edgeIdRaw, out var uri))
                    edgeElementId = uri;

                items.Add(new RelationshipRecord(
                    edgeElementId,
                    relTypeUri,
                    relLabel,
                    request.ElementId,
                    targetUri,
                    "outgoing"));
            }
        }

        if (direction is "incoming" or "both")
        {
            var neighbors = world.GetIncomingNeighbors(entityIdx);
            var edgeTypes = world.GetIncomingEdgeTypes(entityIdx);
            // Incoming edge IDs come as their own per-node sequence, indexed by the same i as the
            // neighbors and edge types.
            var edgeIds = world.GetIncomingEdgeIds(entityIdx);

            for (var i = 0; i < neighbors.Length; i++)
            {
                if (!world.TryGetUri(neighbors[i], out var sourceUri) || sourceUri is null) continue;

                var relTypeUri = world.GetRelTypeName(edgeTypes[i]);
                var relLabel = ExtractLabel(relTypeUri);

                string? edgeElementId = null;
                // If the edge-ID sequence is shorter than the neighbor list, the extra edges get a
                // null EdgeElementId instead of failing.
                if (edgeIds.Length > i)
                {
                    var edgeIdRaw = edgeIds[i];
                    // Only positive raw IDs are resolved to a URI here.
                    if (edgeIdRaw > 0 && world.TryGetUri(edgeIdRaw, out var uri))
                        edgeElementId = uri;
                }

                items.Add(new RelationshipRecord(
                    edgeElementId,
                    relTypeUri,
                    relLabel,
                    sourceUri,
                    request.ElementId,
                    "incoming"));
            }
        }

        return Task.FromResult(Result.Success(
            new InstanceRelationshipsResponse(items)));
    }

    /// <summary>
    /// Matching ignores case, so "Incoming" becomes "incoming", while null, an empty string or any
    /// other word such as "sideways" becomes "both".
    /// </summary>
    private static string NormalizeDirection(string? direction) =>
        direction?.ToLowerInvariant() switch
        {
            "outgoing" => "outgoing",
            "incoming" => "incoming",
            _ => "both",
        };

    /// <summary>
    /// Takes the text after the last colon, so "class:related-to" gives "related-to"; a URI with no
    /// colon is returned whole.
    /// </summary>
    private static string ExtractLabel(string uri)
    {
        var colon = uri.LastIndexOf(':');
        return colon >= 0 ? uri[(colon + 1)..] : uri;
    }
}
