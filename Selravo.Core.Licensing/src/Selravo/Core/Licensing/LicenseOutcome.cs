namespace Selravo.Core.Licensing;

/// <summary>Where a proposed amount stands against a metric's licence.</summary>
public enum LicenseOutcome
{
    /// <summary>Within the limit, or the metric is unlimited.</summary>
    Within,

    /// <summary>Over the limit, but not past the tolerance the policy grants.</summary>
    OverLimit,

    /// <summary>Past the limit and every tolerance.</summary>
    OverTolerance,

    /// <summary>No licence, and the default tier's grace has ended.</summary>
    Unlicensed,

    /// <summary>The metric could not be evaluated (not declared, no window anchor, clock tampered).</summary>
    Error,
}
