using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Messages;

/// <summary>
/// A message received by a Pulse, stored with its raw payload.
/// </summary>
public sealed class Message : AggregateRoot<string>
{
    /// <summary>When the Pulse received the message.</summary>
    public DateTime ReceivedAt { get; init; }

    /// <summary>The raw received payload as JSON bytes.</summary>
    public required byte[] PayloadJson { get; init; }
}
