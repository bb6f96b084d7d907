/*
 * Stores Gage client policies keyed by id and hands metric conversion to GagePolicyEntMapper in
 * both directions.
 */
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

public sealed class GageClientPolicyStorage(MpacStorageOptions options) : EntityStorage<GageClientPolicy, GagePolicyEnt, string>(options)
{
	protected override GagePolicyEnt ToEntity(GageClientPolicy domain) => GagePolicyEntMapper.ToEntity(domain);

	/// <summary>
	/// A stored policy with no AllowedModels list comes back with an empty collection rather than
	/// null.
	/// </summary>
	protected override GageClientPolicy ToDomain(string id, GagePolicyEnt entity) => new()
	{
		Id = id,
		Metrics = GagePolicyEntMapper.ToMetrics(entity.Metrics),
		AllowedModels = entity.AllowedModels ?? [],
		CreatedAt = entity.CreatedAt,
		UpdatedAt = entity.UpdatedAt
	};
}
