/*
 * Converts per-user policies to and from stored entities for a base storage keyed by string.
 * Writing goes through the shared mapper, and reading rebuilds the policy from the entity.
 */
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

/// <summary>
/// MPAC-backed storage for per-user GAGE policies.
/// </summary>
public sealed class GageUserPolicyStorage : EntityStorage<GageUserPolicy, GagePolicyEnt, string>
{
    public GageUserPolicyStorage(MpacStorageOptions options) : base(options)
    {
    }

    protected override GagePolicyEnt ToEntity(GageUserPolicy domain) =>
        GagePolicyEntMapper.ToEntity(domain);

    protected override GageUserPolicy ToDomain(string id, GagePolicyEnt entity)
    {
        // The Id comes from the storage key, not the entity. A null AllowedModels becomes an empty
        // array, so readers never see null.
        return new GageUserPolicy
        {
            Id = id,
            Metrics = GagePolicyEntMapper.ToMetrics(entity.Metrics),
            AllowedModels = entity.AllowedModels ?? Array.Empty<string>(),
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt
        };
    }
}
