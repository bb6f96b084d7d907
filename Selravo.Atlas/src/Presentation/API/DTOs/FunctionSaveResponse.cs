using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Presentation.API.DTOs;

/// <summary>
/// Result of saving a function: the stored definition plus the project's compile diagnostics.
/// </summary>
public sealed record FunctionSaveResponse(
    FunctionDefinition Function,
    IReadOnlyList<FunctionCompileDiagnostic> CompileDiagnostics);
