namespace Selravo.Core.API.PulseSetup;

/// <summary>The outcome of applying a client secret, with the status read afterwards.</summary>
public sealed record PulseClientApplyResult(PulseClientApplyOutcome Outcome, string? Message, PulseClientStatus Status);
