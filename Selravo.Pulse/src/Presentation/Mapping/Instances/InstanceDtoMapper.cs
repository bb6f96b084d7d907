/*
 * Converts instances between the domain entity and the portal DTO in both directions; the inbound
 * direction substitutes defaults for absent DTO values so a partial payload still builds a full
 * entity.
 */
using Selravo.Pulse.Domain.Instances;
using Selravo.Portal.Shared.Instances;

namespace Selravo.Pulse.Presentation.Mapping.Instances;

public static class InstanceDtoMapper
{
    public static InstanceDto ToDto(Instance domain) => new()
    {
        Id = domain.Id,
        InstanceId = domain.InstanceId,
        OrganizationId = domain.OrganizationId,
        Label = domain.Label,
        InstanceType = domain.InstanceType,
        Status = domain.Status,
        CreatedAt = domain.CreatedAt,
        UpdatedAt = domain.UpdatedAt
    };

    /// <summary>
    /// An absent CreatedAt or UpdatedAt becomes the current UTC time at mapping; an absent type or
    /// status becomes 0, and an absent InstanceId becomes empty.
    /// </summary>
    public static Instance FromDto(InstanceDto dto) => new()
    {
        Id = dto.Id,
        InstanceId = dto.InstanceId ?? string.Empty,
        OrganizationId = dto.OrganizationId,
        Label = dto.Label,
        InstanceType = dto.InstanceType ?? 0,
        Status = dto.Status ?? 0,
        CreatedAt = dto.CreatedAt ?? DateTime.UtcNow,
        UpdatedAt = dto.UpdatedAt ?? DateTime.UtcNow
    };
}
