/*
 * A two-value choice, Push or InProcess, for propagating catalog changes.
 */
namespace Selravo.Core.Agent.Providers;

public enum GageCatalogPropagation
{
    Push,
    InProcess,
}
