namespace Selravo.Starter.Startup;

/// <summary>
/// Reports whether a service meets a dependency condition.
/// </summary>
public interface IReadinessProbe
{
    /// <summary>
    /// Evaluates a readiness condition for a service.
    /// </summary>
    /// <param name="serviceId">The target service ID.</param>
    /// <param name="condition">The condition to check.</param>
    /// <returns><see langword="true"/> if the service is ready, otherwise <see langword="false"/>.</returns>
    bool IsReady(string serviceId, DependencyCondition condition);
}
