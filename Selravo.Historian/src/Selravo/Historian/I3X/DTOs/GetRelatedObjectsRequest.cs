using ModelContextProtocol.Server;

namespace Selravo.Historian.I3X.DTOs;

/// <summary>Request to retrieve objects related to one or more objects by their Element IDs, with optional filtering by relationship type and inclusion of metadata.</summary>
public record GetRelatedObjectsRequest : ElementIdRequest
{
    /// <summary>Optional. Filters the related objects by the specified relationship type.</summary>
    public string RelationshipType { get; init; } = null!;

    /// <summary>Optional. Indicates whether to include metadata for the returned related objects.</summary>
    public bool IncludeMetadata { get; init; }
}
