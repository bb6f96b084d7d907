using Selravo.Pulse.Domain.Licenses;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Pulse.Presentation.Mapping.Licenses;

/// <summary>
/// Shared <c>License</c> aggregate &lt;-&gt; portal-contract mapping (<see cref="LicenseDto"/> for the
/// inventory surface, <see cref="LicenseJwtDto"/> for the portal distribution envelope).
/// </summary>
public static class LicenseDtoMapper
{
    /// <summary>
    /// Copies the metric map into new MetricDto values keyed as in the domain; the stored Jwt is
    /// not part of this DTO and travels only in ToEnvelope.
    /// </summary>
    public static LicenseDto ToDto(License domain) => new()
    {
        Id = domain.Id,
        InstanceId = domain.InstanceId,
        OptionsId = domain.OptionsId,
        LicenseType = domain.LicenseType,
        Status = domain.Status,
        EffectiveDate = domain.EffectiveDate,
        ExpiryDate = domain.ExpiryDate,
        Metrics = domain.Metrics.ToDictionary(kv => kv.Key, kv => new MetricDto
        {
            Limit = kv.Value.Limit,
            Window = kv.Value.Window,
            Policy = kv.Value.Policy,
        }),
        GracePeriod = domain.GracePeriod,
        CreatedAt = domain.CreatedAt,
        UpdatedAt = domain.UpdatedAt,
    };

    public static LicenseJwtDto ToEnvelope(License domain) => new(ToDto(domain), domain.Jwt);

    /// <summary>
    /// Rebuilds a <see cref="License"/> from a portal envelope. <c>Id</c>/<c>Metrics</c>/the issuance
    /// lifecycle fields ride on the inner <see cref="LicenseDto"/>; <c>Jwt</c>+<c>IssuedAtUnix</c> ride on
    /// the outer envelope/parameters.
    /// </summary>
    public static License FromEnvelope(LicenseJwtDto envelope, long issuedAtUnix, string instanceId)
    {
        // The instance id comes from the caller rather than the inner DTO, so the envelope cannot
        // reassign the licence to another instance.
        var dto = envelope.License;
        // Absent numeric fields become 0, absent metrics an empty map, and absent timestamps the
        // current UTC time, so a sparse envelope still yields a complete licence.
        return new()
        {
            Id = dto.Id,
            InstanceId = instanceId,
            OptionsId = dto.OptionsId,
            LicenseType = dto.LicenseType ?? 0,
            Status = dto.Status ?? 0,
            EffectiveDate = dto.EffectiveDate,
            ExpiryDate = dto.ExpiryDate,
            Metrics = dto.Metrics?.ToDictionary(kv => kv.Key, kv => new Metric
            {
                Limit = kv.Value.Limit ?? 0,
                Window = kv.Value.Window,
                Policy = kv.Value.Policy ?? 0,
            }) ?? new Dictionary<string, Metric>(),
            GracePeriod = dto.GracePeriod ?? 0,
            CreatedAt = dto.CreatedAt ?? DateTime.UtcNow,
            UpdatedAt = dto.UpdatedAt ?? DateTime.UtcNow,
            Jwt = envelope.Jwt,
            IssuedAtUnix = issuedAtUnix,
        };
    }
}
