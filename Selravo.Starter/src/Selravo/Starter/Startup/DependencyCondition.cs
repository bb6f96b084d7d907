/*
 * Names the dependency states a readiness check can require: started, stable.
 */
namespace Selravo.Starter.Startup;

public enum DependencyCondition
{
    Started,
    Stable
}
