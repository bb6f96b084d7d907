using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Selravo.Core.Licensing;

namespace Selravo.Bridge.Licensing;

/// <summary>
/// Outcome of an egress gate evaluation.
/// </summary>
public enum EgressGateOutcome
{
    /// <summary>The payload is allowed out unchanged (no active license-limit violations, or nothing gated by them).</summary>
    Send,

    /// <summary>The payload is allowed out, but carries a "license limits exceeded" warning marker.</summary>
    SendWithWarning,

    /// <summary>The payload is held in the outbound buffer (not dropped) until corrective action is taken.</summary>
    Hold,

    /// <summary>The payload is dropped outright because the violation escalated past the hold grace window.</summary>
    Drop,
}
