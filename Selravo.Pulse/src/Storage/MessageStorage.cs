/*
 * Stores received messages as a timestamp and raw payload bytes, with the message id kept only as
 * the storage key.
 */
using MessagePack;
using System;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Messages;

namespace Selravo.Pulse.Storage;

public sealed class MessageStorage(MpacStorageOptions options) : EntityStorage<Message, MessageEnt, string>(options)
{
	protected override MessageEnt ToEntity(Message domain)
	{
		return new MessageEnt
		{
			ReceivedAt = domain.ReceivedAt,
			PayloadJson = domain.PayloadJson
		};
	}

	protected override Message ToDomain(string id, MessageEnt entity)
	{
		return new Message
		{
			Id = id,
			ReceivedAt = entity.ReceivedAt,
			PayloadJson = entity.PayloadJson
		};
	}
}

[MessagePackObject]
public struct MessageEnt
{
	[Key(0)]
	public DateTime ReceivedAt { get; set; }

	/// <summary>
	/// The array is assigned by reference in both mappings, so a change made to it through one
	/// object shows up in the other.
	/// </summary>
	[Key(1)]
	public byte[] PayloadJson { get; set; }
}
