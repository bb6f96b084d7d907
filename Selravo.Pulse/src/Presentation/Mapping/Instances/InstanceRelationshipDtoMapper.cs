/*
 * Converts instance relationships between the domain entity and the portal DTO, filling absent
 * inbound values with fixed defaults.
 */
using Selravo.Pulse.Domain.Instances;
using Selravo.Portal.Shared.Instances;

namespace Selravo.Pulse.Presentation.Mapping.Instances;

public static class InstanceRelationshipDtoMapper
{
    public static InstanceRelationshipDto ToDto(InstanceRelationship domain) => new()
    {
        Id = domain.Id,
        SourceInstanceId = domain.SourceInstanceId,
        TargetInstanceId = domain.TargetInstanceId,
        RelationshipType = domain.RelationshipType,
        CreatedAt = domain.CreatedAt,
        UpdatedAt = domain.UpdatedAt
    };

    /// <summary>
    /// Missing source or target ids become empty strings and a missing type becomes 0, so the
    /// entity never holds null ids; absent timestamps take the current UTC time.
    /// </summary>
    public static InstanceRelationship FromDto(InstanceRelationshipDto dto) => new()
    {
        Id = dto.Id,
        SourceInstanceId = dto.SourceInstanceId ?? string.Empty,
        TargetInstanceId = dto.TargetInstanceId ?? string.Empty,
        RelationshipType = dto.RelationshipType ?? 0,
        CreatedAt = dto.CreatedAt ?? DateTime.UtcNow,
        UpdatedAt = dto.UpdatedAt ?? DateTime.UtcNow
    };
}
