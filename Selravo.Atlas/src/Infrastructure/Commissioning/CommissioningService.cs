/*
 * Commissions a branch by copying shipped examples and the libraries they need into the branch's
 * worktree, then recording the outcome in a JSON marker file at the worktree root. Import and
 * re-open both do their file work inside a callback that the write orchestrator runs with the
 * worktree path and a commit message. When that succeeds, they rebuild the view by reading the
 * branch again. The view combines the marker, if there is one, with the catalog's visible examples
 * and a per-example check of whether each example's files already exist in the branch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure.Persistence.Models;
namespace Selravo.Atlas.Infrastructure.Commissioning
{
    public sealed class CommissioningService : ICommissioningService
    {
        /// <summary>
        /// ReadMarker and WriteMarker both use this root-level name. Renaming it hides existing
        /// markers, and BuildView then falls back to checking whether the branch has any domains.
        /// </summary>
        public const string MarkerFileName = "commissioning.json";
        /// <summary>
        /// Error key returned when the branch cannot be opened; the detail text comes from
        /// BranchContentSource.
        /// </summary>
        public const string BranchNotFoundKey = "Commissioning.BranchNotFound";
        private readonly IExampleCatalog _catalog;
        private readonly IDomainResolver _domainResolver;
        private readonly IAtlasWriteOrchestrator _orchestrator;
        private readonly IContentSourceFactory _contentSourceFactory;
        private readonly ILogger<CommissioningService> _logger;
        public CommissioningService(
            IExampleCatalog catalog,
            IDomainResolver domainResolver,
            IAtlasWriteOrchestrator orchestrator,
            IContentSourceFactory contentSourceFactory,
            ILogger<CommissioningService> logger)
        {
            _catalog = catalog;
            _domainResolver = domainResolver;
            _orchestrator = orchestrator;
            _contentSourceFactory = contentSourceFactory;
            _logger = logger;
        }
        public async Task<Result<CommissioningView>> GetViewAsync(string branch, CancellationToken ct = default)
        {
            // A null source is treated as a missing branch. The source is disposed when the method
            // exits, after BuildView has read everything it needs.
            using var source = await BranchContentSource.OpenAsync(_orchestrator, _contentSourceFactory,
                _domainResolver.GetRootPath(), branch, ct);
            if (source == null)
                return Result.Failure<CommissioningView>(BranchNotFound(branch));
            return Result.Success(BuildView(source));
        }
        private static Error BranchNotFound(string branch)
            => new(BranchNotFoundKey, BranchContentSource.NotFoundDetail(branch), ErrorType.NotFound);
        public async Task<Result<CommissioningView>> ImportAsync(IReadOnlyList<string> exampleNames,
            CommitIdentity author, string branch, CancellationToken ct = default)
        {
            // A null list becomes empty, and an empty list still commits: the marker is written as
            // completed with no new examples, which is the "start fresh" path.
            exampleNames ??= Array.Empty<string>();
            var selected = new List<ExampleDescriptor>();
            // Duplicates collapse under ordinal comparison, so "Foo" and "foo" are looked up
            // separately. The first unknown name fails the whole import before any file is touched
            // or any commit is made.
            foreach (var name in exampleNames.Distinct(StringComparer.Ordinal))
            {
                var d = _catalog.Find(name);
                if (d == null)
                    return Result.Failure<CommissioningView>(new Error("Commissioning.UnknownExample",
                        $"No shipped example named '{name}'.", ErrorType.NotFound));
                selected.Add(d);
            }
            // Version and timestamp are captured once, outside the callback; "O" gives round-trip
            // ISO 8601 text in UTC.
            var version = AtlasVersion.AssemblyBuild;
            var now = DateTimeOffset.UtcNow.ToString("O");
            var apply = await _orchestrator.ExecuteInBranchAsync(branch, author,
                selected.Count == 0
                    ? "Commissioning: start fresh (no examples imported)"
                    : $"Commissioning: import {selected.Count} example(s): {string.Join(", ", selected.Select(s => s.Name))}",
                worktreePath =>
                {
                    // The prior marker is read from the worktree on disk, so names imported
                    // earlier are merged back in rather than lost when the marker is rewritten.
                    var prior = ReadMarker(new DiskContentSource(worktreePath))?.ImportedExamples
                                ?? Array.Empty<string>();
                    var copiedLibraries = 0;
                    foreach (var descriptor in selected)
                    {
                        // Required libraries are copied before the example itself. A library that
                        // cannot be resolved or is already present in libraries/ is skipped and
                        // not counted.
                        foreach (var lib in descriptor.RequiredLibraries)
                            copiedLibraries += CopyRequiredLibraryInto(worktreePath, lib) ? 1 : 0;
                        // Kind is compared to the literal "library"; any other value, including a
                        // kind supplied by a sidecar, takes the domain path.
                        if (descriptor.Kind == "library")
                            copiedLibraries += CopyLibraryExampleInto(worktreePath, descriptor);
                        else
                            CopyDomainExampleInto(worktreePath, descriptor);
                    }
                    // Merge rather than replace: flipping the flag must never drop examples already imported.
                    var imported = prior.Concat(selected.Select(s => s.Name)).Distinct(StringComparer.Ordinal)
                        .OrderBy(n => n, StringComparer.Ordinal).ToList();
                    // Completed is set to true even when nothing was selected, so starting fresh
                    // also closes the picker.
                    WriteMarker(worktreePath, new CommissioningState(
                        Completed: true,
                        ImportedExamples: imported,
                        At: now,
                        AtlasVersion: version));
                    _logger.LogInformation("Commissioning import: {Examples} example(s), {Libraries} library file(s) copied.",
                        selected.Count, copiedLibraries);
                    return Result.Success(true);
                }, ct);
            if (apply.IsFailure)
                return Result.Failure<CommissioningView>(apply.Error);
            // The returned view is rebuilt from the branch after the commit, so it shows what was
            // written, not the in-memory selection.
            return await GetViewAsync(branch, ct);
        }
        public async Task<Result<CommissioningView>> ReopenAsync(CommitIdentity author, string branch, CancellationToken ct = default)
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            // Re-opening only sets Completed to false. Imported names are kept and no example
            // files are removed.
            var apply = await _orchestrator.ExecuteInBranchAsync(branch, author, "Commissioning: re-open example picker",
                worktreePath =>
                {
                    var existing = ReadMarker(new DiskContentSource(worktreePath));
                    WriteMarker(worktreePath, new CommissioningState(
                        Completed: false,
                        ImportedExamples: existing?.ImportedExamples ?? Array.Empty<string>(),
                        At: now,
                        AtlasVersion: AtlasVersion.AssemblyBuild));
                    return Result.Success(true);
                }, ct);
            if (apply.IsFailure)
                return Result.Failure<CommissioningView>(apply.Error);
            return await GetViewAsync(branch, ct);
        }
        private CommissioningView BuildView(IContentSource source)
        {
            var state = ReadMarker(source);
            // The marker decides when present. Without one, a branch that already holds any domain
            // counts as commissioned.
            var completed = state?.Completed ?? _domainResolver.GetAvailableDomains(source).Any();
            // Discover() runs without hidden examples, so they are not offered here, although Find
            // (used by ImportAsync) still accepts them by name.
            var views = _catalog.Discover().Select(d => new ExampleView(d, AlreadyImported(source, d))).ToList();
            return new CommissioningView(completed, state, views);
        }
        /// <summary>
        /// A library example counts as imported when libraries/&lt;name&gt;.jsonld exists. A domain
        /// example counts when its domains/&lt;name&gt; folder holds at least one entry at any
        /// depth.
        /// </summary>
        private static bool AlreadyImported(IContentSource source, ExampleDescriptor d)
            => d.Kind == "library"
                ? source.Exists($"libraries/{d.Name}.jsonld")
                : source.List($"domains/{d.Name}", "*", recursive: true).Count > 0;
        private CommissioningState ReadMarker(IContentSource source)
        {
            try
            {
                // Only JSON and IO errors are caught. After one, BuildView falls back to the
                // domain check, and ImportAsync and ReopenAsync start from an empty imported list.
                return source.TryReadText(MarkerFileName, out var text) && text != null
                    ? JsonSerializer.Deserialize<CommissioningState>(text, MarkerJson)
                    : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger.LogWarning(ex, "Could not read commissioning marker {Path}; treating as absent.", MarkerFileName);
                return null;
            }
        }
        private static void WriteMarker(string worktreePath, CommissioningState state)
        {
            var path = Path.Combine(worktreePath, MarkerFileName);
            // Overwrites any existing marker in the worktree.
            File.WriteAllText(path, JsonSerializer.Serialize(state, MarkerJson));
        }
        /// <summary>
        /// Properties are written camelCase and read case-insensitively, so ImportedExamples is
        /// stored as importedExamples; null properties are left out of the file.
        /// </summary>
        internal static readonly JsonSerializerOptions MarkerJson = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        /// <returns>True when the library was copied; false when it can't be resolved or is already present.</returns>
        private bool CopyRequiredLibraryInto(string worktreePath, string lib)
        {
            // The catalog checks the pool first, then library-kind examples. A name that resolves
            // nowhere is skipped without failing the import.
            var srcFile = _catalog.ResolveLibraryFile(lib);
            if (srcFile == null || !File.Exists(srcFile))
                return false;
            var libDir = Path.Combine(worktreePath, "libraries");
            Directory.CreateDirectory(libDir);
            // The destination is always named after lib, not after the source file, which matches
            // the libraries/<name>.jsonld path AlreadyImported checks.
            var dst = Path.Combine(libDir, lib + ".jsonld");
            if (File.Exists(dst))
                return false;
            CopyOntologyFile(srcFile, dst);
            return true;
        }
        /// <summary>Domain examples own their domain folder; never overwrite an existing one.</summary>
        private void CopyDomainExampleInto(string worktreePath, ExampleDescriptor ex)
        {
            var domainDir = Path.Combine(worktreePath, "domains", ex.Name);
            if (Directory.Exists(domainDir))
                return;
            // Source layout is examples/<vertical>/<name>, the same folder pair the catalog
            // discovers.
            var src = Path.Combine(_catalog.ExamplesPath, ex.Vertical, ex.Name);
            CopyTree(src, domainDir);
        }
        /// <summary>Library examples co-locate multiple .jsonld files at the warehouse libraries/ root.</summary>
        private int CopyLibraryExampleInto(string worktreePath, ExampleDescriptor ex)
        {
            // Only top-level .jsonld files are copied, each under its own file name. Files already
            // present are kept and not counted, so the return value is the number of new files.
            var src = Path.Combine(_catalog.ExamplesPath, ex.Vertical, ex.Name);
            var libDir = Path.Combine(worktreePath, "libraries");
            Directory.CreateDirectory(libDir);
            var copied = 0;
            foreach (var file in Directory.EnumerateFiles(src, "*.jsonld"))
            {
                var dest = Path.Combine(libDir, Path.GetFileName(file));
                if (!File.Exists(dest))
                {
                    CopyOntologyFile(file, dest);
                    copied++;
                }
            }
            return copied;
        }
        /// <summary>
        /// Recurses depth-first and creates each destination folder first, so empty subfolders are
        /// reproduced. The example.json and .bak exclusions apply at every level.
        /// </summary>
        private static void CopyTree(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.EnumerateFiles(src))
            {
                var name = Path.GetFileName(file);
                if (string.Equals(name, "example.json", StringComparison.OrdinalIgnoreCase))
                    continue; // pick-list metadata, not ontology
                if (name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                    continue;
                CopyOntologyFile(file, Path.Combine(dest, name));
            }
            foreach (var dir in Directory.EnumerateDirectories(src))
                CopyTree(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }
        /// <summary>
        /// For .jsonld files, when TryAddMissingFillers returns true its normalized text is written
        /// in place of the original. Other files, and .jsonld files it returns false for, are
        /// copied unchanged.
        /// </summary>
        private static void CopyOntologyFile(string src, string dest)
        {
            if (src.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase)
                && AttachmentRestrictionNormalizer.TryAddMissingFillers(File.ReadAllText(src), out var normalized))
            {
                File.WriteAllText(dest, normalized);
                return;
            }
            // File.Copy without overwrite requires that dest does not exist; every caller checks
            // for an existing file or folder first.
            File.Copy(src, dest);
        }
    }
}
