/*
 * Persists Key records as the Private string and a creation time, with the id carried only as the
 * storage key.
 */
using MessagePack;
using System;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Auth;

namespace Selravo.Pulse.Storage;

public class KeyStorage(MpacStorageOptions options) : EntityStorage<Key, KeyEnt, string>(options)
{
	protected override Key ToDomain(string id, KeyEnt entity)
	{
		return new Key
		{
			Id = id,
			Private = entity.Private,
			CreatedAt = entity.CreatedAt
		};
	}

	protected override KeyEnt ToEntity(Key domain)
	{
		return new KeyEnt
		{
			Private = domain.Private,
			CreatedAt = domain.CreatedAt
		};
	}
}

[MessagePackObject]
public struct KeyEnt
{
	/// <summary>
	/// Stored and read back exactly as given, with no transformation in either mapping.
	/// </summary>
	[Key(0)]
	public string Private { get; set; }

	[Key(1)]
	public DateTime CreatedAt { get; set; }
}
