/*
 * Converts instance relationships between the domain type and a MessagePack struct for
 * EntityStorage. The relationship's own id is the storage key and is not written into the entity.
 * The source and target instance ids are stored as plain strings, and RelationshipType is kept as
 * an integer.
 */
using MessagePack;
using System;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Instances;

namespace Selravo.Pulse.Storage;

public sealed class InstanceRelationshipStorage(MpacStorageOptions options) : EntityStorage<InstanceRelationship, InstanceRelationshipEnt, String>(options)
{
	protected override InstanceRelationshipEnt ToEntity(InstanceRelationship domain)
	{
		return new InstanceRelationshipEnt
		{
			SourceInstanceId = domain.SourceInstanceId,
			TargetInstanceId = domain.TargetInstanceId,
			RelationshipType = domain.RelationshipType,
			CreatedAt = domain.CreatedAt,
			UpdatedAt = domain.UpdatedAt,
		};
	}

	protected override InstanceRelationship ToDomain(String id, InstanceRelationshipEnt entity)
	{
		return new InstanceRelationship
		{
			Id = id,
			SourceInstanceId = entity.SourceInstanceId,
			TargetInstanceId = entity.TargetInstanceId,
			RelationshipType = entity.RelationshipType,
			CreatedAt = entity.CreatedAt,
			UpdatedAt = entity.UpdatedAt,
		};
	}
}

[MessagePackObject]
public struct InstanceRelationshipEnt
{
	[Key(0)]
	public String SourceInstanceId { get; set; }

	[Key(1)]
	public String TargetInstanceId { get; set; }

	/// <summary>
	/// Stored as a raw integer, so relationship type numbers must stay stable for existing records
	/// to keep their meaning.
	/// </summary>
	[Key(2)]
	public Int32 RelationshipType { get; set; }

	[Key(3)]
	public DateTime CreatedAt { get; set; }

	[Key(4)]
	public DateTime UpdatedAt { get; set; }
}
