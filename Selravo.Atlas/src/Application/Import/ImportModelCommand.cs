/*
 * Imports domains or libraries from an uploaded archive into a branch. Handle analyzes the archive
 * against the branch's current content and rejects the request on any inspection error, unknown
 * name or non-importable status. It then writes the selected items in one orchestrated branch
 * write with a generated commit message. WriteSelected writes each item's new required libraries
 * before the item itself, and shares a set of library names so that a library is written at most
 * once per call. After the write the archive is analyzed again, and that fresh inspection is
 * returned so the statuses reflect the branch after the import.
 */
namespace Selravo.Atlas.Application.Import;

using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

internal sealed class ImportModelCommandHandler : ICommandHandler<ImportModelCommand, ModelImportInspection> {
  private readonly IAtlasWriteOrchestrator _orchestrator;
  private readonly IContentSourceFactory _contentSourceFactory;
  private readonly AtlasPersistenceOptions _options;

  public ImportModelCommandHandler(
    IAtlasWriteOrchestrator orchestrator,
    IContentSourceFactory contentSourceFactory,
    AtlasPersistenceOptions options
  ) {
    _orchestrator = orchestrator;
    _contentSourceFactory = contentSourceFactory;
    _options = options;
  }

  public async Task<Result<ModelImportInspection>> Handle(
    ImportModelCommand request,
    CancellationToken cancellationToken
  ) {
    // Nothing is written until this analysis succeeds; if it fails, its error is returned
    // unchanged.
    var analysis = await AnalyzeAsync(
      request.Scope,
      request.Branch,
      request.Archive,
      cancellationToken
    );
    if (analysis.IsFailure) {
      return Result.Failure<ModelImportInspection>(analysis.Error);
    }

    var inspection = analysis.Value.Inspection;

    // Any inspection error rejects the whole import as one validation error, with all messages
    // joined by single spaces.
    if (inspection.Errors.Count > 0) {
      return Result.Failure<ModelImportInspection>(
        new Error(
          "Import.Invalid",
          string.Join(" ", inspection.Errors.Select(e => e.Message)),
          ErrorType.Validation
        )
      );
    }

    // A null list counts as empty, and duplicates are dropped by ordinal, case-sensitive
    // comparison, so ["a", "a", "A"] leaves two names, "a" and "A".
    var names = (request.Names ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
    if (names.Count == 0) {
      return Result.Failure<ModelImportInspection>(
        new Error("Import.NoSelection", "No items were selected to import.", ErrorType.Validation)
      );
    }

    // Item names must be unique here, because ToDictionary throws on a repeated key.
    var byName = inspection.Items.ToDictionary(i => i.Name, StringComparer.Ordinal);
    var selected = new List<ModelImportItem>(names.Count);

    foreach (var name in names) {
      // One name missing from the archive's items fails the whole request, and the error type is
      // chosen by the request scope.
      if (!byName.TryGetValue(name, out var item)) {
        return Result.Failure<ModelImportInspection>(
          request.Scope == ImportScope.Domain
            ? DomainErrors.DomainNotFound(name, request.Branch)
            : LibraryErrors.LibraryNotFound(name, request.Branch)
        );
      }

      // These three statuses stop the request before anything is written; any other status lets
      // the item through to the selection.
      switch (item.Status) {
        case ModelImportStatus.Exists:
          return Result.Failure<ModelImportInspection>(
            DomainErrors.DomainAlreadyExists(name, request.Branch)
          );
        case ModelImportStatus.Identical:
          return Result.Failure<ModelImportInspection>(
            LibraryErrors.LibraryAlreadyExists(name, request.Branch)
          );
        // The item's own reason is used when it has one, and a generic message naming the item
        // otherwise.
        case ModelImportStatus.Blocked:
          return Result.Failure<ModelImportInspection>(
            new Error(
              request.Scope == ImportScope.Domain
                ? "Domain.ImportBlocked"
                : "Library.ImportBlocked",
              item.Reason ?? $"'{name}' cannot be imported.",
              ErrorType.Validation
            )
          );
      }

      selected.Add(item);
    }

    var commitMessage = BuildCommitMessage(request.Scope, names);
    // The callback runs against the branch worktree and reuses the first analysis, so the archive
    // contents are not read again during the write.
    var writeResult = await _orchestrator.ExecuteInBranchAsync(
      request.Branch,
      request.Author,
      commitMessage,
      worktreePath => WriteSelected(worktreePath, selected, analysis.Value),
      cancellationToken
    );

    if (writeResult.IsFailure) {
      return Result.Failure<ModelImportInspection>(writeResult.Error);
    }

    // This second analysis runs only after the write has succeeded, so a failure here is returned
    // even though the files were already written through the orchestrator.
    var refreshed = await AnalyzeAsync(
      request.Scope,
      request.Branch,
      request.Archive,
      cancellationToken
    );
    return refreshed.IsFailure
      ? Result.Failure<ModelImportInspection>(refreshed.Error)
      : Result.Success(refreshed.Value.Inspection);
  }

  /// <summary>
  /// Resolves the content source for the scope and branch, then runs the analyzer over the archive.
  /// The source is disposed in the finally block whenever it implements IDisposable, including when
  /// Analyze throws.
  /// </summary>
  private async Task<Result<ModelImportAnalysis>> AnalyzeAsync(
    ImportScope scope,
    string? branch,
    byte[] archive,
    CancellationToken ct
  ) {
    var resolved = await ModelImportContentSource.ResolveAsync(
      _orchestrator,
      _contentSourceFactory,
      _options,
      scope,
      branch,
      ct
    );
    if (resolved.IsFailure) {
      return Result.Failure<ModelImportAnalysis>(resolved.Error);
    }

    var source = resolved.Value;
    try {
      var analyzer = new ModelImportAnalyzer(source, branch, 256L * 1024 * 1024);
      return Result.Success(analyzer.Analyze(scope, archive));
    } finally {
      (source as IDisposable)?.Dispose();
    }
  }

  private static string BuildCommitMessage(ImportScope scope, IReadOnlyList<string> names) {
    // The noun follows scope and count, so a library scope with names ["x", "y"] gives "Import 2
    // libraries from archive: x, y".
    var noun = scope == ImportScope.Domain
      ? (names.Count == 1 ? "domain" : "domains")
      : (names.Count == 1 ? "library" : "libraries");
    return $"Import {names.Count} {noun} from archive: {string.Join(", ", names)}";
  }

  /// <summary>
  /// Stops at the first problem and returns its error; files written earlier in the loop are not
  /// removed here.
  /// </summary>
  private static Result<bool> WriteSelected(
    string worktreePath,
    IReadOnlyList<ModelImportItem> selected,
    ModelImportAnalysis analysis
  ) {
    // Shared by all selected items, so a library that several items require, or that is both
    // required and selected, is handled only once.
    var writtenLibraries = new HashSet<string>(StringComparer.Ordinal);

    foreach (var item in selected) {
      // Dependencies first: only new libraries are written, existing ones stay untouched
      foreach (var libraryName in item.RequiredLibraries) {
        // The name is recorded before the checks below, so a later selected library with the same
        // name is skipped even if this step wrote nothing.
        if (!writtenLibraries.Add(libraryName)) {
          continue;
        }
        // A dependency is written only when the archive holds its content and its status is New,
        // and an existing file at the target is left untouched.
        if (analysis.LibraryFiles.TryGetValue(libraryName, out var content)
          && analysis.AllItems.TryGetValue(libraryName, out var libraryItem)
          && libraryItem.Status == ModelImportStatus.New) {
          var libraryFile = Path.Combine(worktreePath, "libraries", libraryName + ".jsonld");
          // Rejects library names that resolve outside the libraries folder, such as one
          // containing "../".
          if (!IsWithin(Path.Combine(worktreePath, "libraries"), libraryFile)) {
            return Result.Failure<bool>(InvalidEntryPath(libraryName));
          }
          if (!File.Exists(libraryFile)) {
            Directory.CreateDirectory(Path.GetDirectoryName(libraryFile)!);
            File.WriteAllBytes(libraryFile, content);
          }
        }
      }

      // The kind is matched against the exact lowercase string "domain", and any other kind goes
      // down the library path.
      if (item.Kind == "domain") {
        var domainRoot = Path.Combine(worktreePath, "domains", item.Name);
        // An existing domain folder fails the write even though the analysis allowed the item.
        if (Directory.Exists(domainRoot)) {
          return Result.Failure<bool>(DomainErrors.DomainAlreadyExists(item.Name, null));
        }
        // Entry paths use '/' separators and are resolved from the worktree root rather than from
        // the domain folder. The indexer throws if the domain has no file list.
        foreach (var (path, content) in analysis.DomainFiles[item.Name]) {
          var target = Path.Combine(
            worktreePath,
            path.Replace('/', Path.DirectorySeparatorChar)
          );
          if (!IsWithin(worktreePath, target)) {
            return Result.Failure<bool>(InvalidEntryPath(path));
          }
          Directory.CreateDirectory(Path.GetDirectoryName(target)!);
          File.WriteAllBytes(target, content);
        }
        continue;
      }

      // Skips a library that was already handled as a dependency of an earlier item.
      if (!writtenLibraries.Add(item.Name)) {
        continue;
      }
      var file = Path.Combine(worktreePath, "libraries", item.Name + ".jsonld");
      if (!IsWithin(Path.Combine(worktreePath, "libraries"), file)) {
        return Result.Failure<bool>(InvalidEntryPath(item.Name));
      }
      // Unlike the dependency step, an existing file for a selected library is an error.
      if (File.Exists(file)) {
        return Result.Failure<bool>(LibraryErrors.LibraryAlreadyExists(item.Name, null));
      }
      Directory.CreateDirectory(Path.GetDirectoryName(file)!);
      File.WriteAllBytes(file, analysis.LibraryFiles[item.Name]);
    }

    return Result.Success(true);
  }

  /// <summary>
  /// The separator is appended so that a sibling folder sharing the prefix does not match; for
  /// example, root "/w/libraries" must not accept "/w/libraries-old/a.jsonld". The comparison is
  /// ordinal and case-sensitive.
  /// </summary>
  private static bool IsWithin(string root, string target) {
    var rootFull = Path.GetFullPath(root);
    if (!Path.EndsInDirectorySeparator(rootFull)) {
      rootFull += Path.DirectorySeparatorChar;
    }
    return Path.GetFullPath(target).StartsWith(rootFull, StringComparison.Ordinal);
  }

  private static Error InvalidEntryPath(string path) =>
    new Error(
      "Import.Invalid",
      $"Archive entry '{path}' lies outside its target folder.",
      ErrorType.Validation
    );
}

/// <summary>
/// Carries the inspection together with lookups the write step needs: each item by name, each
/// domain's archive files by domain name, and each library's file content by library name.
/// </summary>
internal sealed record ModelImportAnalysis(
  ModelImportInspection Inspection,
  IReadOnlyDictionary<string, ModelImportItem> AllItems,
  IReadOnlyDictionary<string, IReadOnlyList<(string Path, byte[] Content)>> DomainFiles,
  IReadOnlyDictionary<string, byte[]> LibraryFiles
);
