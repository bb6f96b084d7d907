/*
 * Describes one compiler diagnostic with its severity, message and source span.
 */
namespace Selravo.Atlas.Infrastructure.Compilation;

public sealed record FunctionCompileDiagnostic(
    string Id,
    string Severity,
    string Message,
    int StartLine,
    int StartColumn,
    int EndLine,
    int EndColumn);
