/*
 * Produces compile diagnostics for a function definition at save time, checked against the
 * ontology of either a domain or a library on a given branch. Both entry points hand the same
 * preview to a read callback on the write orchestrator. Each treats failure as having no
 * diagnostics. Library paths are read once, at construction, from the "FunctionLibraries"
 * configuration section and passed to every preview.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Compilation;

internal sealed class FunctionCompilePreview : IFunctionCompilePreview
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IReadOnlyDictionary<string, string> _libraryPaths;
    private readonly ILogger<FunctionCompilePreview> _logger;

    public FunctionCompilePreview(
        IAtlasWriteOrchestrator orchestrator,
        IConfiguration configuration,
        ILogger<FunctionCompilePreview> logger)
    {
        _orchestrator = orchestrator;
        // When the section is absent, binding yields null, so an empty map is used and previews
        // run with no library paths.
        _libraryPaths = configuration.GetSection("FunctionLibraries").Get<Dictionary<string, string>>()
                        ?? new Dictionary<string, string>();
        _logger = logger;
    }

    public async Task<IReadOnlyList<FunctionCompileDiagnostic>> CompileForDomainAsync(
        string domain, string branch, FunctionDefinition function, CancellationToken ct)
    {
        try
        {
            var result = await _orchestrator.ExecuteCachedDomainReadAsync(
                domain, branch,
                persistence => Result.Success<IReadOnlyList<FunctionCompileDiagnostic>>(
                    RunPreview(persistence.Ontology, function)),
                ct);
            // A failed read result becomes an empty list without any log entry, and only thrown
            // exceptions are logged.
            return result.IsSuccess ? result.Value : [];
        }
        catch (Exception ex)
        {
            // Cancellation of ct also lands in this catch, so a cancelled preview returns an empty
            // list instead of throwing.
            _logger.LogWarning(
                ex,
                "Save-time compile preview failed for function {Uri} in domain {Domain}; returning no diagnostics.",
                function.Uri,
                domain);
            return [];
        }
    }

    public async Task<IReadOnlyList<FunctionCompileDiagnostic>> CompileForLibraryAsync(
        string library, string branch, FunctionDefinition function, CancellationToken ct)
    {
        try
        {
            var result = await _orchestrator.ExecuteLibraryReadAsync(
                library, branch,
                persistence => Result.Success<IReadOnlyList<FunctionCompileDiagnostic>>(
                    RunPreview(persistence.Ontology, function)),
                ct);
            // As with domains, a failed library read is reported as no diagnostics.
            return result.IsSuccess ? result.Value : [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Save-time compile preview failed for function {Uri} in library {Library}; returning no diagnostics.",
                function.Uri,
                library);
            return [];
        }
    }

    private IReadOnlyList<FunctionCompileDiagnostic> RunPreview(IOntologyStore ontology, FunctionDefinition function)
    {
        // Compiles the submitted definition, so diagnostics reflect the body being saved.
        return WorldBuilder.CompileFunctionPreview(function, ontology, _libraryPaths);
    }
}
