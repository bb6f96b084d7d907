/*
 * Holds one compiled world with its query engine, function registry, domain, branch, compile time
 * and counts.
 */
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

public record CachedWorld(
    World World,
    CypherEngine Engine,
    FunctionRegistry FunctionRegistry,
    string Domain,
    string Branch,
    DateTime CompiledAt,
    int EntityCount,
    int EdgeCount,
    int ArchetypeCount,
    string CompiledAtSha = "",
    int InstanceCount = 0,
    int PropertyCount = 0
) : IDisposable
{
    /// <summary>
    /// Disposes only the function registry, skipping it when null.
    /// </summary>
    public void Dispose() => FunctionRegistry?.Dispose();
}
