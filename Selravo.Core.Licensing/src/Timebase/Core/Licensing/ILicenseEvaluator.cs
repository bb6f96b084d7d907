namespace Selravo.Core.Licensing;

public interface ILicenseEvaluator
{
    /// <summary>
    /// Check Allowed on the result rather than individual fields to decide whether amount may
    /// proceed.
    /// </summary>
    LicenseEvaluation Evaluate(string metric, double amount);

    void Record(string metric, double amount);

    /// <summary>
    /// The evaluator's current count of <paramref name="metric"/> in its
    /// own enforcement window, or null when that metric is not counted
    /// here or carries no window.
    /// </summary>
    double? CurrentUsage(string metric) => null;
}
