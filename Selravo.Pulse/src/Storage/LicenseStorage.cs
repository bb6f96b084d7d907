using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Licenses;

namespace Selravo.Pulse.Storage;

/// <summary>
/// Licences with their usage metrics; metrics are copied into separate entity structs on every
/// write.
/// </summary>
public sealed class LicenseStorage(MpacStorageOptions options) : EntityStorage<License, LicenseEnt, string>(options)
{
	protected override LicenseEnt ToEntity(License domain)
	{
		return new LicenseEnt
		{
			InstanceId = domain.InstanceId,
			OptionsId = domain.OptionsId,
			LicenseType = domain.LicenseType,
			Status = domain.Status,
			EffectiveDate = domain.EffectiveDate,
			ExpiryDate = domain.ExpiryDate,
			Metrics = domain.Metrics.ToDictionary(kv => kv.Key, kv => new MetricEnt { Limit = kv.Value.Limit, Window = kv.Value.Window, Policy = kv.Value.Policy }),
			GracePeriod = domain.GracePeriod,
			CreatedAt = domain.CreatedAt,
			UpdatedAt = domain.UpdatedAt,
			Jwt = domain.Jwt,
			IssuedAtUnix = domain.IssuedAtUnix
		};
	}

	/// <summary>
	/// A record stored without metrics comes back with an empty dictionary, never null.
	/// </summary>
	protected override License ToDomain(string id, LicenseEnt entity)
	{
		return new License
		{
			Id = id,
			InstanceId = entity.InstanceId,
			OptionsId = entity.OptionsId,
			LicenseType = entity.LicenseType,
			Status = entity.Status,
			EffectiveDate = entity.EffectiveDate,
			ExpiryDate = entity.ExpiryDate,
			Metrics = entity.Metrics?.ToDictionary(kv => kv.Key, kv => new Metric { Limit = kv.Value.Limit, Window = kv.Value.Window, Policy = kv.Value.Policy }) ?? new Dictionary<String, Metric>(),
			GracePeriod = entity.GracePeriod,
			CreatedAt = entity.CreatedAt,
			UpdatedAt = entity.UpdatedAt,
			Jwt = entity.Jwt,
			IssuedAtUnix = entity.IssuedAtUnix
		};
	}
}


/// <summary>
/// Window is nullable, so a metric may have no time window; Policy is a stored integer.
/// </summary>
[MessagePackObject]
public struct MetricEnt
{
	[Key(0)]
	public double Limit { get; set; }
	
	[Key(1)]
	public TimeSpan? Window { get; set; }
	
	[Key(2)]
	public Int32 Policy { get; set; }
}

[MessagePackObject]
public struct LicenseEnt
{
	[Key(0)]
	public String InstanceId { get; set; }

	[Key(1)]
	public String OptionsId { get; set; }

	[Key(2)]
	public Int32 LicenseType { get; set; }

	[Key(3)]
	public Int32 Status { get; set; }

	[Key(4)]
	public DateTime? EffectiveDate { get; set; }

	[Key(5)]
	public DateTime? ExpiryDate { get; set; }

	[Key(6)]
	public Dictionary<string, MetricEnt> Metrics { get; set; }

	[Key(7)]
	public Int32 GracePeriod { get; set; }

	[Key(8)]
	public DateTime CreatedAt { get; set; }

	[Key(9)]
	public DateTime UpdatedAt { get; set; }

	/// <summary>
	/// The JWT is kept as issued alongside its issue time in Unix seconds.
	/// </summary>
	[Key(10)]
	public String Jwt { get; set; }

	[Key(11)]
	public Int64 IssuedAtUnix { get; set; }
}
