namespace Selravo.Pulse.App;

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Selravo.Pulse.Domain.Gage;

/// <summary>
/// Details of a configured Gage provider, as returned by the API.
/// </summary>
public sealed record GageProviderDetailDto(
    string Id,
    string DisplayName,
    GageWire Wire,
    string? Endpoint,
    string UpstreamPath,
    bool Enabled,
    bool HasApiKey,
    IReadOnlyList<GageLogicalModelRow> Models,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string? DefaultModelId = null,
    bool DefaultIsExplicit = false);

/// <summary>
/// One logical-model knob on a provider, as returned by the API.
/// </summary>
public sealed record GageLogicalModelRow(
    string Id,
    string DisplayName,
    string RealModelId,
    bool FallbackEnabled,
    bool Enabled,
    bool IsDefault = false);

/// <summary>
/// Input for adding a new Gage provider.
/// </summary>
public sealed record GageProviderInputDto(
    string Id,
    string DisplayName,
    GageWire Wire,
    string? Endpoint,
    string UpstreamPath,
    bool Enabled,
    string? ApiKey,
    IReadOnlyList<GageLogicalModelInputRow> Models);

/// <summary>
/// Carries only the replacement API key, never echoed back; detail responses expose just HasApiKey.
/// The attributes apply to the generated ApiKey property, so ASP.NET Core model validation rejects
/// a missing or empty key and any key over 1024 characters before the handler runs.
/// </summary>
public sealed record SetGageProviderKeyRequest([property: Required]
                                               [property: MinLength(1)]
                                               [property: MaxLength(1024)]
                                               string ApiKey);
