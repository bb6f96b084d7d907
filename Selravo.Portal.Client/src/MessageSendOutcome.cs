using Selravo.Portal.Shared.Messages;

namespace Selravo.Portal.Client;

/// <summary>
/// The result of sending one message: what the host answered
/// (<see cref="MessageSendResult"/>), and for a refused one the host's
/// own stated reason for refusing it.
/// </summary>
public readonly record struct MessageSendOutcome(MessageSendResult Result, string? RefusalReason = null);

/// <summary>
/// One send attempt: a retryable one leaves the message the caller's to
/// hold and retry, while one that is not retryable never will succeed
/// no matter how often it is retried, and is dropped rather than held.
/// </summary>
internal readonly record struct SendAttempt(MessageSendOutcome Outcome, bool Retryable);
