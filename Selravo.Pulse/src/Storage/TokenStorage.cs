/*
 * Maps Token records to and from TokenEnt, storing the type, subject, creation time and client id.
 * The token id is the storage key.
 */
using MessagePack;
using System;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Auth;

namespace Selravo.Pulse.Storage;

public class TokenStorage(MpacStorageOptions options) : EntityStorage<Token, TokenEnt, string>(options)
{
	protected override Token ToDomain(string id, TokenEnt entity)
	{
		return new Token
		{
			Id = id,
			Type = entity.Type,
			Subject = entity.Subject,
			CreatedAt = entity.CreatedAt,
			ClientId = entity.ClientId
		};
	}

	protected override TokenEnt ToEntity(Token domain)
	{
		return new TokenEnt
		{
			Type = domain.Type,
			Subject = domain.Subject,
			CreatedAt = domain.CreatedAt,
			ClientId = domain.ClientId
		};
	}
}

[MessagePackObject]
public struct TokenEnt
{
	/// <summary>
	/// The domain enum is serialized directly, and MessagePack writes it as its underlying integer
	/// by default. Changing enum member values would therefore alter how stored tokens read back.
	/// </summary>
	[Key(0)]
	public Domain.Auth.Token.Types Type { get; set; }

	[Key(1)]
	public string Subject { get; set; }

	[Key(2)]
	public DateTime CreatedAt { get; set; }

	[Key(3)]
	public string ClientId { get; set; }
}
