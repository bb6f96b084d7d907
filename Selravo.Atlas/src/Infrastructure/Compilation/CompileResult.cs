/*
 * Reports the counts, finish time and function errors of one compile.
 */
using Selravo.Atlas.QueryEngine;

namespace Selravo.Atlas.Infrastructure.Compilation;

public record CompileResult(
    int InstanceCount,
    int EntityCount,
    int EdgeCount,
    int ArchetypeCount,
    DateTime CompiledAt,
    IReadOnlyList<FunctionCompilationError> FunctionErrors,
    int PropertyCount = 0)
{
    /// <summary>
    /// This shorter form sets the instance and property counts to zero and the function errors to
    /// empty.
    /// </summary>
    public CompileResult(int EntityCount, int EdgeCount, int ArchetypeCount, DateTime CompiledAt)
        : this(0, EntityCount, EdgeCount, ArchetypeCount, CompiledAt, [], 0)
    {
    }
}
