using ModelContextProtocol.Server;

namespace Selravo.Historian.I3X.DTOs;

/// <summary>Request to retrieve one or more objects by their Element IDs. If no ID is provided, returns all available objects.</summary>
public record GetObjectsRequest : ElementIdRequest
{
    /// <summary>Optional. Indicates whether to include metadata for the returned objects.</summary>
    public bool IncludeMetadata { get; init; }
}
