using MessagePack;
using Microsoft.Extensions.Logging;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

/// <summary>
/// The integer Key indexes fix each field's position in the serialized array, so reordering or
/// reusing an index would misread stored records.
/// </summary>
[MessagePackObject]
public struct LogicalModelEnt
{
    [Key(0)] public string? Id { get; set; }
    [Key(1)] public string? DisplayName { get; set; }
    [Key(2)] public string? RealModelId { get; set; }
    [Key(3)] public bool FallbackEnabled { get; set; }
    [Key(4)] public bool Enabled { get; set; }
    [Key(5)] public bool IsDefault { get; set; }
}

[MessagePackObject]
public struct GageProviderEnt
{
    [Key(0)] public string? DisplayName { get; set; }
    /// <summary>
    /// Wire holds the GageWire enum's numeric value, so renumbering enum members changes what
    /// stored records mean.
    /// </summary>
    [Key(1)] public int Wire { get; set; }
    [Key(2)] public string? Endpoint { get; set; }
    [Key(3)] public string? ApiKey { get; set; }
    [Key(4)] public bool Enabled { get; set; }
    [Key(5)] public List<LogicalModelEnt>? Models { get; set; }
    [Key(6)] public DateTime CreatedAt { get; set; }
    [Key(7)] public DateTime UpdatedAt { get; set; }
    /// <remarks>
    /// Added after the original schema shipped. MPac is by-index, so
    /// appending here is safe.
    /// </remarks>
    [Key(8)] public string? UpstreamPath { get; set; }
}

public sealed class GageProviderStorage(MpacStorageOptions options)
    : EntityStorage<GageProvider, GageProviderEnt, string>(options)
{
    protected override GageProviderEnt ToEntity(GageProvider domain) => new()
    {
        DisplayName = domain.DisplayName,
        Wire = (int)domain.Wire,
        Endpoint = domain.Endpoint,
        UpstreamPath = domain.UpstreamPath,
        ApiKey = domain.ApiKey,
        Enabled = domain.Enabled,
        Models = domain.Models.Select(m => new LogicalModelEnt
        {
            Id = m.Id,
            DisplayName = m.DisplayName,
            RealModelId = m.RealModelId,
            FallbackEnabled = m.FallbackEnabled,
            Enabled = m.Enabled,
            IsDefault = m.IsDefault,
        }).ToList(),
        CreatedAt = domain.CreatedAt,
        UpdatedAt = domain.UpdatedAt,
    };

    /// <summary>
    /// The id parameter is the storage key, so the returned provider's Id always matches the
    /// record's key.
    /// </summary>
    protected override GageProvider ToDomain(string id, GageProviderEnt entity) => new()
    {
        Id = id,
        DisplayName = entity.DisplayName,
        Wire = (GageWire)entity.Wire,
        Endpoint = entity.Endpoint,
        UpstreamPath = entity.UpstreamPath,
        ApiKey = entity.ApiKey,
        Enabled = entity.Enabled,
        Models = entity.Models?.Select(m => new LogicalModel
        {
            Id = m.Id,
            DisplayName = m.DisplayName,
            RealModelId = m.RealModelId,
            FallbackEnabled = m.FallbackEnabled,
            Enabled = m.Enabled,
            IsDefault = m.IsDefault,
        }).ToList() ?? [],
        CreatedAt = entity.CreatedAt,
        UpdatedAt = entity.UpdatedAt,
    };
}
