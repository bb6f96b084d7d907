using MessagePack;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Clients;

namespace Selravo.Pulse.Storage;

public class ClientStorage(MpacStorageOptions options) : EntityStorage<Client, ClientEnt, string>(options)
{
	/// <summary>
	/// The list properties are assigned, not copied, so the returned Client shares the same List
	/// instances as the entity.
	/// </summary>
	protected override Client ToDomain(string id, ClientEnt entity)
	{
		return new Client
		{
			Id = id,
			ClientSecret = entity.ClientSecret,
			RedirectUris = entity.RedirectUris,
			GrantTypes = entity.GrantTypes,
			Scopes = entity.Scopes,
			TokenExpiry = entity.TokenExpiry,
			RefreshTokenExpiry = entity.RefreshTokenExpiry,
			Enabled = entity.Enabled,
			CreatedAt = entity.CreatedAt,
			Audiences = entity.Audiences,
			LastConnectedAt = entity.LastConnectedAt
		};
	}

	protected override ClientEnt ToEntity(Client domain)
	{
		return new ClientEnt
		{
			ClientSecret = domain.ClientSecret,
			RedirectUris = domain.RedirectUris,
			GrantTypes = domain.GrantTypes,
			Scopes = domain.Scopes,
			TokenExpiry = domain.TokenExpiry,
			RefreshTokenExpiry = domain.RefreshTokenExpiry,
			Enabled = domain.Enabled,
			CreatedAt = domain.CreatedAt,
			Audiences = domain.Audiences,
			LastConnectedAt = domain.LastConnectedAt
		};
	}
}

/// <summary>
/// Each integer key fixes a field's position in the serialized form, so renumbering or reusing a
/// key makes existing records read into the wrong field.
/// </summary>
[MessagePackObject]
public struct ClientEnt
{
	[Key(0)]
	public string ClientSecret { get; set; }

	[Key(1)]
	public List<string> RedirectUris { get; set; }

	[Key(2)]
	public List<string> GrantTypes { get; set; }

	[Key(3)]
	public List<string> Scopes { get; set; }

	[Key(4)]
	public int TokenExpiry { get; set; }

	[Key(5)]
	public int RefreshTokenExpiry { get; set; }

	[Key(6)]
	public bool Enabled { get; set; }

	[Key(7)]
	public DateTime CreatedAt { get; set; }

	[Key(8)]
	public List<string> Audiences { get; set; }

	/// <summary>
	/// Nullable, so a record with no connection time reads back as null rather than a default date.
	/// </summary>
	[Key(9)]
	public DateTime? LastConnectedAt { get; set; }
}
