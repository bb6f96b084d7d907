/*
 * Defines the view shape sent to clients and an extension that maps a stored ViewRecord onto it.
 */
using Selravo.Atlas.Infrastructure.Views;

namespace Selravo.Atlas.Presentation.API.DTOs;

/// <summary>Outbound shape for a saved view returned to clients.</summary>
public record ViewResponse(
    Guid Id,
    string Domain,
    string Name,
    string Cypher,
    DateTime CreatedAt,
    DateTime UpdatedAt);

internal static class ViewApiModelExtensions
{
    /// <summary>
    /// Copies all six fields across unchanged, so a new ViewRecord field reaches clients only once
    /// it is added here.
    /// </summary>
    public static ViewResponse ToResponse(this ViewRecord record)
        => new(
            record.Id,
            record.Domain,
            record.Name,
            record.Cypher,
            record.CreatedAt,
            record.UpdatedAt);
}
