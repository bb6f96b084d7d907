/*
 * Inspects an import archive against a branch without writing anything. It resolves the content
 * source for the request's scope and branch and analyzes the archive with the same analyzer and
 * arguments as the import command. Only the inspection is returned, and the source is disposed
 * afterwards if it is disposable.
 */
namespace Selravo.Atlas.Application.Import;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

internal sealed class InspectModelImportQueryHandler : IQueryHandler<InspectModelImportQuery, ModelImportInspection> {
  private readonly IAtlasWriteOrchestrator _orchestrator;
  private readonly IContentSourceFactory _contentSourceFactory;
  private readonly AtlasPersistenceOptions _options;

  public InspectModelImportQueryHandler(
    IAtlasWriteOrchestrator orchestrator,
    IContentSourceFactory contentSourceFactory,
    AtlasPersistenceOptions options
  ) {
    _orchestrator = orchestrator;
    _contentSourceFactory = contentSourceFactory;
    _options = options;
  }

  public async Task<Result<ModelImportInspection>> Handle(
    InspectModelImportQuery request,
    CancellationToken cancellationToken
  ) {
    var resolved = await ModelImportContentSource.ResolveAsync(
      _orchestrator,
      _contentSourceFactory,
      _options,
      request.Scope,
      request.Branch,
      cancellationToken
    );
    // A failure to resolve the branch content is returned with its original error.
    if (resolved.IsFailure) {
      return Result.Failure<ModelImportInspection>(resolved.Error);
    }

    var source = resolved.Value;
    try {
      // This uses the same 256L * 1024 * 1024 argument as the import handler, so an inspection and
      // a later import analyze the archive the same way.
      var analyzer = new ModelImportAnalyzer(source, request.Branch, 256L * 1024 * 1024);
      var analysis = analyzer.Analyze(request.Scope, request.Archive);
      // Inspection errors come back as part of a successful result, whereas the import command
      // turns them into a failure.
      return Result.Success(analysis.Inspection);
    } finally {
      (source as IDisposable)?.Dispose();
    }
  }
}
