using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Resolves file load order based on @context imports and atlas:dependsOn declarations.
/// Uses topological sort to ensure dependencies are loaded before dependent files.
/// Operates against an <see cref="IContentSource"/> so the same logic works for the
/// runtime filesystem and for historical git commits.
/// </summary>
public class DependencyResolver
{
    /// <summary>
    /// Per-call state cleared at the start of each public resolve, so one instance must not be used
    /// by two resolves at the same time.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _dependencies = new();
    private readonly HashSet<string> _visited = new();
    private readonly HashSet<string> _discovered = new();

    /// <summary>
    /// Determines the load order for an entry path relative to a content source.
    /// Returned paths are root-relative and normalized ('/'),
    /// ordered such that each file appears after its dependencies.
    /// </summary>
    public IReadOnlyList<string> ResolveLoadOrder(IContentSource source, string entryRelativePath)
    {
        // Clearing first keeps files found by an earlier call out of this call's order.
        _dependencies.Clear();
        _visited.Clear();
        _discovered.Clear();

        string entryNormalized = ContentPath.Normalize(entryRelativePath);
        if (!source.Exists(entryNormalized))
        {
            throw new FileNotFoundException($"Entry path not found: {entryNormalized}");
        }

        // Discovery runs to completion before sorting, so cycles are only reported by the sort,
        // not during discovery.
        DiscoverDependencies(source, entryNormalized);
        return TopologicalSortDiscovered();
    }

    /// <summary>
    /// Determines load order for a domain directory (ontology.jsonld preferred as entry point,
    /// else first .jsonld), followed by the remaining .jsonld files in the
    /// directory, alphabetically - each added once.
    /// </summary>
    public IReadOnlyList<string> ResolveDomainLoadOrder(IContentSource source, string domainRelativePath)
    {
        string domainPath = ContentPath.Normalize(domainRelativePath);
        string entryPoint = FindEntryPoint(source, domainPath);

        IReadOnlyList<string> dependencyOrder = ResolveLoadOrder(source, entryPoint);
        List<string> finalOrder = new(dependencyOrder);

        // Recursive listing adds files from subfolders too; Contains keeps each path once, in the
        // source's ordinal order after the dependency-ordered part.
        foreach (string file in source.List(domainPath, "*.jsonld", true))
        {
            string normalized = ContentPath.Normalize(file);
            // List.Contains is linear, so this loop is quadratic in the number of files; fine for
            // domain-sized folders.
            if (!finalOrder.Contains(normalized))
            {
                finalOrder.Add(normalized);
            }
        }

        return finalOrder;
    }

    private static string FindEntryPoint(IContentSource source, string directoryPath)
    {
        // Normalize cleans the joined path, e.g. an empty directory path would otherwise leave a
        // leading slash.
        string conventional = ContentPath.Normalize($"{directoryPath}/ontology.jsonld");
        if (source.Exists(conventional))
        {
            return conventional;
        }

        // Fallback takes the first top-level file in ordinal order, e.g. "a.jsonld" before
        // "b.jsonld"; subfolders are not searched.
        IReadOnlyList<string> anyFile = source.List(directoryPath, "*.jsonld", recursive: false);
        if (anyFile.Count > 0)
        {
            return ContentPath.Normalize(anyFile[0]);
        }

        throw new DomainEntryPointNotFoundException(directoryPath);
    }

    /// <summary>
    /// Recursively explores file dependencies, populating _dependencies.
    /// </summary>
    private void DiscoverDependencies(IContentSource source, string filePath)
    {
        string normalized = ContentPath.Normalize(filePath);
        // Marking before recursing stops infinite recursion on cyclic references; the cycle is
        // left for the sort to detect.
        if (_discovered.Contains(normalized))
        {
            return;
        }

        _discovered.Add(normalized);
        // Every discovered file gets an entry, even if unreadable, so the sort still emits it with
        // no dependencies.
        _dependencies[normalized] = new HashSet<string>();

        // A missing or unreadable file ends discovery for that branch without error.
        if (!source.TryReadText(normalized, out string content) || content == null)
        {
            return;
        }

        foreach (string contextRef in ExtractContextReferences(content))
        {
            string resolved = ContentPath.ResolveRelative(normalized, contextRef);
            // References that don't exist in the source are dropped silently rather than failing
            // the load.
            if (source.Exists(resolved))
            {
                _dependencies[normalized].Add(resolved);
                DiscoverDependencies(source, resolved);
            }
        }
    }

    private IReadOnlyList<string> TopologicalSortDiscovered()
    {
        List<string> sorted = new();
        HashSet<string> tempMarked = new();

        // Iterating every discovered file covers nodes the entry point reaches only indirectly;
        // the HashSet gives no guaranteed order between independent files.
        foreach (string file in _discovered)
        {
            if (!_visited.Contains(file))
            {
                TopologicalSort(file, sorted, tempMarked);
            }
        }

        return sorted;
    }

    /// <summary>
    /// Determines the load order for a set of JSON-LD files based on dependencies.
    /// </summary>
    /// <param name="entryPath">Absolute path to an ontology file or domain directory.</param>
    /// <returns>Ordered list of file paths (dependencies first, then dependents).</returns>
    public IReadOnlyList<string> ResolveLoadOrder(string entryPath)
    {
        // A directory path is treated as a domain; anything else must be an existing file.
        if (Directory.Exists(entryPath))
        {
            return ResolveDomainLoadOrder(entryPath);
        }

        if (!File.Exists(entryPath))
        {
            throw new FileNotFoundException($"Entry path not found: {entryPath}");
        }

        (DiskContentSource source, string relative) = ForFile(entryPath);
        IReadOnlyList<string> logical = ResolveLoadOrder(source, relative);
        // The logical paths are root-relative, so they are mapped back to absolute OS paths for
        // disk callers.
        return logical.Select(p => ToAbsolute(source, p)).ToList();
    }

    /// <summary>
    /// Determines the load order for a domain directory based on dependencies.
    /// Domain directories use ontology.jsonld as entry point when present.
    /// </summary>
    /// <param name="domainPath">Absolute path to the domain root directory.</param>
    /// <returns>Ordered list of file paths (dependencies first, then dependents).</returns>
    public IReadOnlyList<string> ResolveDomainLoadOrder(string domainPath)
    {
        (DiskContentSource source, string relative) = ForDirectory(domainPath);
        IReadOnlyList<string> logical = ResolveDomainLoadOrder(source, relative);
        return logical.Select(p => ToAbsolute(source, p)).ToList();
    }

    private static (DiskContentSource Source, string Relative) ForFile(string filePath)
    {
        string full = Path.GetFullPath(filePath);
        string directory = Path.GetDirectoryName(full) ?? ".";
        return BuildSource(directory, full);
    }

    private static (DiskContentSource Source, string Relative) ForDirectory(string domainPath)
    {
        string full = Path.GetFullPath(domainPath);
        return BuildSource(full, full);
    }

    private static (DiskContentSource Source, string Relative) BuildSource(string baseDir, string target)
    {
        // The source root is two levels above the base directory so that relative references such
        // as "../../libraries/x.jsonld" stay inside it; near the filesystem root it falls back to
        // the parent, then the base itself.
        string grandparent = Path.GetDirectoryName(Path.GetDirectoryName(baseDir));
        string parent = Path.GetDirectoryName(baseDir);
        string root = grandparent ?? parent ?? baseDir;
        DiskContentSource source = new(root);
        // Logical paths always use '/', whatever the OS separator.
        string relative = Path.GetRelativePath(root, target).Replace('\\', '/');
        return (source, ContentPath.Normalize(relative));
    }

    private static string ToAbsolute(DiskContentSource source, string logicalPath)
    {
        string osPath = logicalPath.Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(source.RootPath, osPath));
    }

    /// <summary>
    /// Extracts @context and atlas:dependsOn references from JSON-LD content.
    /// Only returns references to local files (not URLs or URNs).
    /// </summary>
    private static IEnumerable<string> ExtractContextReferences(string content)
    {
        using JsonDocument doc = JsonDocument.Parse(content);
        JsonElement root = doc.RootElement;

        if (root.TryGetProperty("@context", out JsonElement context))
        {
            foreach (string reference in EnumerateContextReferences(context))
            {
                yield return reference;
            }
        }

        // dependsOn references are resolved the same way as @context ones, relative to the
        // declaring file.
        if (root.TryGetProperty("atlas:dependsOn", out JsonElement dependsOn))
        {
            foreach (string reference in EnumerateDependsOn(dependsOn))
            {
                yield return reference;
            }
        }
    }

    private static IEnumerable<string> EnumerateDependsOn(JsonElement dependsOn)
    {
        // Non-string, non-array values, such as objects or numbers, are ignored.
        switch (dependsOn.ValueKind)
        {
            case JsonValueKind.String:
                string? single = dependsOn.GetString();
                if (single != null && IsLocalFilePath(single))
                {
                    yield return single;
                }
                break;

            case JsonValueKind.Array:
                foreach (JsonElement item in dependsOn.EnumerateArray())
                {
                    foreach (string reference in EnumerateDependsOn(item))
                    {
                        yield return reference;
                    }
                }
                break;
        }
    }

    private static IEnumerable<string> EnumerateContextReferences(JsonElement context)
    {
        switch (context.ValueKind)
        {
            case JsonValueKind.String:
                // Simple context reference: "ontology.jsonld"
                string? simpleRef = context.GetString();
                if (simpleRef != null && IsLocalFilePath(simpleRef))
                {
                    yield return simpleRef;
                }
                break;

            case JsonValueKind.Array:
                foreach (JsonElement item in context.EnumerateArray())
                {
                    foreach (string reference in EnumerateContextReferences(item))
                    {
                        yield return reference;
                    }
                }
                break;

            // Only @import inside a context object counts; inline term definitions carry no file
            // dependency.
            case JsonValueKind.Object:
                // Context objects can have @import property
                if (context.TryGetProperty("@import", out JsonElement importProp))
                {
                    foreach (string reference in EnumerateContextReferences(importProp))
                    {
                        yield return reference;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Anything not starting with these schemes counts as local, including other URI schemes and
    /// absolute paths.
    /// </summary>
    private static bool IsLocalFilePath(string reference)
    {
        // Skip URLs and URNs (external resources)
        if (reference.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            reference.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            reference.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private void TopologicalSort(
        string file,
        List<string> sorted,
        HashSet<string> tempMarked)
    {
        if (_visited.Contains(file))
        {
            return;
        }

        // A node still on the current path means a back edge, that is, a cycle.
        if (tempMarked.Contains(file))
        {
            throw new InvalidOperationException($"Circular dependency detected involving: {file}");
        }

        tempMarked.Add(file);

        if (_dependencies.TryGetValue(file, out HashSet<string>? deps))
        {
            foreach (string dep in deps)
            {
                TopologicalSort(dep, sorted, tempMarked);
            }
        }

        // Post-order: a file is appended only after all its dependencies, giving
        // dependencies-first order.
        tempMarked.Remove(file);
        _visited.Add(file);
        sorted.Add(file);
    }
}
