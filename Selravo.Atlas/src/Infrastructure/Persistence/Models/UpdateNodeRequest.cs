namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Represents a request to update a node's properties.
/// </summary>
/// <param name="Label">The new label to set on the node.</param>
/// <param name="Comment">The new comment to set on the node.</param>
/// <param name="ParentType">The new parent type to set on the node.</param>
/// <param name="IsAbstract">The new abstract status to set on the node.</param>
public record UpdateNodeRequest(
    string? Label,
    string? Comment,
    string? ParentType,
    bool? IsAbstract = null)
{
}
