using System;

namespace Selravo.Bridge.Licensing;

/// <summary>
/// Outcome of an egress gate consult for a metered plugin instance.
/// </summary>
/// <param name="Outcome">The gate's verdict; see <see cref="Proceed"/>.</param>
/// <param name="Bytes">Bytes consumed so far this window.</param>
/// <param name="Reserved">Bytes reserved by this gate.</param>
/// <param name="RetryAtUtc">
/// Suggested UTC retry time when the plugin should not proceed. Null when no retry hint applies.
/// </param>
/// <param name="Reason">Human-readable reason when the gate denied the request.</param>
public readonly record struct EgressGateDecision(
    EgressGateOutcome Outcome,
    long Bytes,
    long Reserved,
    DateTime? RetryAtUtc,
    string? Reason)
{
    /// <summary>True when the plugin should proceed.</summary>
    public bool Proceed => Outcome is EgressGateOutcome.Send or EgressGateOutcome.SendWithWarning;
}
