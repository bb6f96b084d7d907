/*
 * Builds the list of offered examples by scanning a two-level folder tree, one folder per vertical
 * and one per example, and skipping the shared libraries pool folder. An example folder becomes a
 * descriptor when it holds ontology.jsonld (a domain) or a usable .jsonld file (a library). Title
 * and description come from the ontology's label and comment; tags, kind and the hidden flag come
 * from an optional example.json; the icon comes from the vertical's _vertical.json. Required
 * libraries are found by walking @context references breadth-first through the pool and
 * library-kind examples. Nothing is cached, so each Discover, Find and ResolveLibraryFile call
 * rescans disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Selravo.Atlas.Infrastructure.Compilation;

namespace Selravo.Atlas.Infrastructure.Commissioning
{
    /// <summary>
    /// The disk-backed example catalog: <c>&lt;examples&gt;/&lt;vertical&gt;/&lt;example&gt;/</c> folders, plus a
    /// co-located <c>&lt;examples&gt;/libraries/</c> pool of libraries that example ontologies may reference from
    /// their <c>@context</c>. Discovery stays tolerant of a missing examples folder.
    /// </summary>
    public sealed class ExampleCatalog : IExampleCatalog
    {
        /// <summary>
        /// The pool folder is compared case-insensitively when verticals are skipped, so
        /// "Libraries" is excluded as well.
        /// </summary>
        private const string LibrariesFolder = "libraries";
        private const string DescriptorFile = "example.json";
        private const string VerticalDescriptorFile = "_vertical.json";

        public string ExamplesPath { get; }
        public string LibraryPoolPath => Path.Combine(ExamplesPath, LibrariesFolder);

        public ExampleCatalog(string examplesPath)
        {
            // Only null is rejected. A path that does not exist is accepted, and Discover then
            // returns an empty list.
            ExamplesPath = examplesPath ?? throw new ArgumentNullException(nameof(examplesPath));
        }

        /// <summary>
        /// Looks for an examples folder beside the application's base directory.
        /// </summary>
        public static ExampleCatalog FromAppBase()
            => new(Path.Combine(AppContext.BaseDirectory, "examples"));

        /// <summary>
        /// Searches hidden examples too and matches names ordinally, case included. If two
        /// verticals hold the same folder name, the first in vertical-then-title order wins.
        /// </summary>
        public ExampleDescriptor Find(string name) =>
            Discover(true).FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.Ordinal));

        public IReadOnlyList<ExampleDescriptor> Discover(bool includeHidden = false)
        {
            if (!Directory.Exists(ExamplesPath))
                return Array.Empty<ExampleDescriptor>();

            // Both lookups are built once per Discover and shared by every descriptor.
            var pool = LibraryPool();                       // file-name WITHOUT extension
            var libraryExamples = LibraryExampleFiles();    // library-kind example → its .jsonld, for closure reuse

            var list = new List<ExampleDescriptor>();
            foreach (var verticalDir in Directory.GetDirectories(ExamplesPath))
            {
                var verticalName = Path.GetFileName(verticalDir);
                if (string.Equals(verticalName, LibrariesFolder, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The icon is read once per vertical and applied to each of its examples.
                var verticalIcon = ReadVerticalIcon(Path.Combine(verticalDir, VerticalDescriptorFile));

                foreach (var exampleDir in Directory.GetDirectories(verticalDir))
                {
                    var exampleName = Path.GetFileName(exampleDir);
                    var descriptor = BuildDescriptor(exampleDir, exampleName, verticalName, verticalIcon, pool, libraryExamples);
                    // Null also covers a folder with several .jsonld files, none of them named
                    // after the folder.
                    if (descriptor == null)
                        continue;                            // empty folder; skip silently
                    if (!includeHidden && descriptor.Hidden)
                        continue;
                    list.Add(descriptor);
                }
            }

            // Sorting is case-insensitive by vertical, then title; OrderBy is stable, so equal
            // keys keep scan order.
            return list
                .OrderBy(e => e.Vertical, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ---------------- vertical chrome ----------------

        /// <summary>Optional <c>_vertical.json</c> beside the example folders — only <c>icon</c> is read.</summary>
        private static string ReadVerticalIcon(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                var v = JsonSerializer.Deserialize<VerticalDescriptor>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Whitespace-only icons become null, so callers see a single "no icon" value.
                return string.IsNullOrWhiteSpace(v?.Icon) ? null : v.Icon;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                return null;
            }
        }

        // ---------------- library pool ----------------

        private HashSet<string> LibraryPool()
        {
            // Case-insensitive, so a @context entry "Units.jsonld" matches a pool file
            // "units.jsonld".
            var pool = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(LibraryPoolPath))
                return pool;
            foreach (var f in Directory.GetFiles(LibraryPoolPath, "*.jsonld"))
                pool.Add(Path.GetFileNameWithoutExtension(f));
            return pool;
        }

        private ExampleDescriptor BuildDescriptor(string dir, string name, string vertical, string icon, HashSet<string> pool,
            IReadOnlyDictionary<string, string> libraryExamples)
        {
            var domainFile = Path.Combine(dir, "ontology.jsonld");
            // Having ontology.jsonld makes the folder a domain, even when other .jsonld files sit
            // beside it.
            var isDomain = File.Exists(domainFile);
            var libraryFile = isDomain ? null : FirstLibraryFile(dir);

            if (!isDomain && libraryFile == null)
                return null;                                 // no ontology at all

            var kind = isDomain ? "domain" : "library";
            var sidecar = ReadSidecar(Path.Combine(dir, DescriptorFile));
            var (label, comment) = ReadLabelAndComment(isDomain ? domainFile : libraryFile);

            // Title falls back to the folder name, and description falls back to the title.
            var title = FirstNonEmpty(label, name);
            var description = FirstNonEmpty(comment, title);
            // A missing or empty tag list becomes a fresh empty list rather than null.
            var tags = sidecar?.Tags is { Count: > 0 } t ? t : new List<string>();
            // A sidecar kind overrides the detected kind, but the closure still starts from the
            // detected file.
            var effectiveKind = FirstNonEmpty(sidecar?.Kind, kind);
            var hidden = sidecar?.Hidden ?? false;
            var startFile = isDomain ? domainFile : libraryFile;
            var libs = ResolveLibraryClosure(startFile, pool, libraryExamples);

            return new ExampleDescriptor(name, title, description, vertical, tags, effectiveKind, libs, icon, hidden);
        }

        /// <summary>
        /// Closure resolution from the file's <c>@context</c>; stops at system libraries (shipped in-app) and at
        /// anything neither the pool nor another example provides.
        /// </summary>
        private IReadOnlyList<string> ResolveLibraryClosure(string startJsonldPath, HashSet<string> pool,
            IReadOnlyDictionary<string, string> libraryExamples)
        {
            var ordered = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>();
            // Example: the start file's @context lists "b.jsonld" and "atlas-core"; b is in the
            // pool and lists "c"; c resolves nowhere. The result is [b].
            foreach (var b in ReadContextBasenames(startJsonldPath))
                queue.Enqueue(b);
            while (queue.Count > 0)
            {
                var lib = queue.Dequeue();
                // A name is marked seen before it is resolved, so each name is handled once and
                // reference cycles end.
                if (string.IsNullOrEmpty(lib) || SystemLibraries.Contains(lib) || !seen.Add(lib))
                    continue;
                string path = null;
                // A pool file takes precedence over a library example with the same basename.
                if (pool.Contains(lib))
                    path = Path.Combine(LibraryPoolPath, lib + ".jsonld");
                else if (libraryExamples.TryGetValue(lib, out var exampleFile))
                    path = exampleFile;
                if (path == null)
                    continue; // not a shippable prerequisite; don't claim it as one
                ordered.Add(lib);
                foreach (var b in ReadContextBasenames(path))   // companions need their companions
                    queue.Enqueue(b);
            }
            return ordered;
        }

        private static IEnumerable<string> ReadContextBasenames(string jsonldPath)
        {
            var names = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(jsonldPath));
                var root = doc.RootElement;
                // Only an array @context is read; a string or object context yields no names.
                if (!root.TryGetProperty("@context", out var ctx) || ctx.ValueKind != JsonValueKind.Array)
                    return names;
                foreach (var entry in ctx.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.String)
                        continue;
                    // Path.GetFileNameWithoutExtension drops both directory and extension, so
                    // "../libs/units.jsonld" becomes "units".
                    var basename = Path.GetFileNameWithoutExtension(entry.GetString());
                    if (!string.IsNullOrEmpty(basename))
                        names.Add(basename);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // unreadable file → no closure info; the file still appears as an example w/o requirements
            }
            return names;
        }

        /// <summary>
        /// basename → path for every library-kind example folder (the single <c>.jsonld</c>, else the one named
        /// <c>&lt;folder&gt;.jsonld</c>). Lets an example list another example as a prerequisite and have the
        /// import pull the whole chain.
        /// </summary>
        private Dictionary<string, string> LibraryExampleFiles()
        {
            // Keys are case-insensitive. When two folders yield the same basename, the later one
            // in scan order replaces the earlier.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(ExamplesPath))
                return map;
            foreach (var vertical in Directory.GetDirectories(ExamplesPath))
            {
                if (string.Equals(Path.GetFileName(vertical), LibrariesFolder, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var ex in Directory.GetDirectories(vertical))
                {
                    if (File.Exists(Path.Combine(ex, "ontology.jsonld")))
                        continue; // domain example, not a library
                    var lib = FirstLibraryFile(ex);
                    if (lib != null)
                        map[Path.GetFileNameWithoutExtension(lib)] = lib;
                }
            }
            return map;
        }

        /// <summary>Pool first, then library-kind example folders.</summary>
        public string ResolveLibraryFile(string name)
        {
            // The name is used as given to build the file name. Pool-first order matches
            // ResolveLibraryClosure, so import copies the same file the closure found.
            var poolPath = Path.Combine(LibraryPoolPath, name + ".jsonld");
            if (File.Exists(poolPath))
                return poolPath;
            return LibraryExampleFiles().TryGetValue(name, out var p) ? p : null;
        }

        private static ExampleSidecar ReadSidecar(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                // A missing file yields null, and BuildDescriptor turns each absent sidecar value
                // into a default.
                return JsonSerializer.Deserialize<ExampleSidecar>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                return null; // tolerant: a malformed sidecar degrades to defaults
            }
        }

        /// <summary>
        /// Label/comment for the card, read from the JSON-LD file; an unreadable file yields neither. The JSON-LD
        /// walk lives with the other JSON-LD helpers (<see cref="JsonLdMetadata.ReadLabelAndComment"/>).
        /// </summary>
        private static (string label, string comment) ReadLabelAndComment(string jsonldPath)
        {
            try
            {
                // Only IOException is caught here; any other exception, including one from
                // JsonLdMetadata, propagates out of Discover.
                return JsonLdMetadata.ReadLabelAndComment(File.ReadAllText(jsonldPath));
            }
            catch (IOException)
            {
                return (null, null);
            }
        }

        private static string FirstLibraryFile(string dir)
        {
            // With no files this returns null; with one, that file. With several, only
            // <dir>/<dirname>.jsonld is accepted (full path compared case-insensitively),
            // otherwise null.
            var files = Directory.EnumerateFiles(dir, "*.jsonld").ToList();
            if (files.Count <= 1)
                return files.FirstOrDefault();
            var preferred = Path.Combine(dir, Path.GetFileName(dir) + ".jsonld");
            return files.FirstOrDefault(f => string.Equals(f, preferred, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first non-blank value, or null when every value is blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        private static readonly HashSet<string> SystemLibraries = new(StringComparer.OrdinalIgnoreCase) { "atlas-core" };

        private sealed record ExampleSidecar
        {
            public List<string> Tags { get; init; }
            public string Kind { get; init; }
            /// <summary>
            /// Nullable so that a sidecar without the property counts as not hidden.
            /// </summary>
            public bool? Hidden { get; init; }
        }

        private sealed record VerticalDescriptor
        {
            public string Icon { get; init; }
        }
    }
}
