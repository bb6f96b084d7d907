using MessagePack;
using System;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Instances;

namespace Selravo.Pulse.Storage;

public sealed class InstanceStorage(MpacStorageOptions options) : EntityStorage<Instance, InstanceEnt, string>(options)
{
	protected override InstanceEnt ToEntity(Instance domain)
	{
		return new InstanceEnt
		{
			InstanceId = domain.InstanceId,
			OrganizationId = domain.OrganizationId,
			Label = domain.Label,
			InstanceType = domain.InstanceType,
			Status = domain.Status,
			CreatedAt = domain.CreatedAt,
			UpdatedAt = domain.UpdatedAt
		};
	}

	protected override Instance ToDomain(string id, InstanceEnt entity)
	{
		return new Instance
		{
			Id = id,
			InstanceId = entity.InstanceId,
			OrganizationId = entity.OrganizationId,
			Label = entity.Label,
			InstanceType = entity.InstanceType,
			Status = entity.Status,
			CreatedAt = entity.CreatedAt,
			UpdatedAt = entity.UpdatedAt
		};
	}
}

[MessagePackObject]
public struct InstanceEnt
{
	[Key(0)]
	public String InstanceId { get; set; }

	[Key(1)]
	public String OrganizationId { get; set; }

	[Key(2)]
	public String Label { get; set; }

	/// <summary>
	/// InstanceType and Status are persisted as integers, so their numeric values must keep the
	/// same meaning for stored records.
	/// </summary>
	[Key(3)]
	public Int32 InstanceType { get; set; }

	[Key(4)]
	public Int32 Status { get; set; }

	[Key(5)]
	public DateTime CreatedAt { get; set; }

	[Key(6)]
	public DateTime UpdatedAt { get; set; }
}
