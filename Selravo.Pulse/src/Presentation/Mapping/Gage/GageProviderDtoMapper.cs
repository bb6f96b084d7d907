using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Presentation.Mapping.Gage;

/// <summary>Maps the Gage <see cref="GageProvider"/> domain entity ⇄ its shared contract DTOs.</summary>
public static class GageProviderDtoMapper
{
    /// <summary>
    /// Maps a domain provider to its API contract. The API key is deliberately not echoed — only a
    /// non-empty <c>HasApiKey</c> flag leaves the server.
    /// </summary>
    public static GageProviderDto ToDto(GageProvider domain) => new(
        Id: domain.Id,
        DisplayName: domain.DisplayName,
        Wire: domain.Wire,
        Endpoint: domain.Endpoint,
        UpstreamPath: domain.UpstreamPath,
        Enabled: domain.Enabled,
        HasApiKey: !string.IsNullOrEmpty(domain.ApiKey),
        Models: domain.Models.Select(m => new LogicalModelDto(m.Id, m.DisplayName, m.RealModelId, m.FallbackEnabled, m.Enabled, m.IsDefault)).ToList(),
        CreatedAt: domain.CreatedAt,
        UpdatedAt: domain.UpdatedAt);

    /// <summary>
    /// Maps an incoming request payload to a new domain provider. The aggregate root's <c>Id</c> is
    /// taken as-is from the request; the caller stamps timestamps.
    /// </summary>
    public static GageProvider ToProvider(GageProviderRequest request, DateTime createdAt, DateTime updatedAt) => new()
    {
        Id = request.Id,
        DisplayName = request.DisplayName,
        Wire = request.Wire,
        Endpoint = request.Endpoint,
        UpstreamPath = request.UpstreamPath,
        ApiKey = request.ApiKey,
        Enabled = request.Enabled,
        Models = (request.Models ?? Array.Empty<LogicalModelRequest>())
            .Select(m => new LogicalModel
            {
                Id = m.Id,
                DisplayName = m.DisplayName,
                RealModelId = m.RealModelId,
                FallbackEnabled = m.FallbackEnabled,
                Enabled = m.Enabled,
                IsDefault = m.IsDefault
            }).ToList(),
        CreatedAt = createdAt,
        UpdatedAt = updatedAt
    };
}
