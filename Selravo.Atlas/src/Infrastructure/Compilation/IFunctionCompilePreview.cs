using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Compiles one function body exactly as the world build will — same injected
/// usings + context classes, same Roslyn options — and reports its errors
/// ABSOLUTE at the body (no -N offset). Powers authoring feedback before
/// save (model-foundation-plan §3).
/// </summary>
public interface IFunctionCompilePreview
{
    /// <summary>
    /// Domain and library variants differ only in which scope's usings and context classes wrap the
    /// body.
    /// </summary>
    Task<IReadOnlyList<FunctionCompileDiagnostic>> CompileForDomainAsync(
        string domain, string branch, FunctionDefinition function, CancellationToken ct);

    /// <summary>
    /// Same compile as the domain variant, using the library's context.
    /// </summary>
    Task<IReadOnlyList<FunctionCompileDiagnostic>> CompileForLibraryAsync(
        string library, string branch, FunctionDefinition function, CancellationToken ct);
}
