using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VDS.RDF;
using VDS.RDF.JsonLd;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using VDS.RDF.Ontology;
using VDS.RDF.Parsing;
using VDS.RDF.Writing;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Stores the installed ontology/vocabulary types (Core, Information, Measurement,
/// and the context library) in memory as an RDF triple store.
/// </summary>
public partial class OntologyStore : IOntologyStore
{
    // Retain the original "@context" from the entry point file so replay requests can return
    // it unchanged rather than reconstructing from .jsonld source files (which fails for
    // reference-based contexts that point at a .jsonld library URL rather than inlining prefixes).
    private JToken? _originalContext;
    private string? _entryPointPath;
    private IContentSource? _entryPointSource;

    // Derived read-model memos; cleared by InvalidateReadModels on every mutation.
    private List<PropertyDefinition>? _propertiesMemo;
    private List<NodeDefinition>? _nodeTypesMemo;

    internal static string ExpandCurie(string value)
    {
        // Only a prefix before the first colon is looked up, so "xsd:long" becomes the full XML
        // Schema URI plus "long". A value with no colon, a leading colon, or an unknown prefix
        // such as "urn:..." comes back unchanged.
        int colon = value.IndexOf(':');
        if (colon > 0 && WellKnownPrefixes.TryGetValue(value[..colon], out var nsUri))
            return nsUri + value[(colon + 1)..];
        return value;
    }

    private static bool IsXsdDatatype(string type) =>
        ExpandCurie(type).StartsWith(WellKnownPrefixes["xsd"], StringComparison.Ordinal);

    private const int MaxInlineLength = 200;
    private const string RdfType = "http://www.w3.org/1999/02/22-rdf-syntax-ns#type";
    private const string RdfFirst = "http://www.w3.org/1999/02/22-rdf-syntax-ns#first";
    private const string RdfRest = "http://www.w3.org/1999/02/22-rdf-syntax-ns#rest";
    private const string RdfNil = "http://www.w3.org/1999/02/22-rdf-syntax-ns#nil";
    private const string RdfsDomain = "http://www.w3.org/2000/01/rdf-schema#domain";
    private const string RdfsRange = "http://www.w3.org/2000/01/rdf-schema#range";
    private const string RdfsLabel = "http://www.w3.org/2000/01/rdf-schema#label";
    private const string RdfsComment = "http://www.w3.org/2000/01/rdf-schema#comment";
    private const string XsdBoolean = "http://www.w3.org/2001/XMLSchema#boolean";
    private const string XsdLong = "http://www.w3.org/2001/XMLSchema#long";
    private const string XsdDouble = "http://www.w3.org/2001/XMLSchema#double";
    private const string XsdInteger = "http://www.w3.org/2001/XMLSchema#integer";
    private const string RdfsSubClassOf = "http://www.w3.org/2000/01/rdf-schema#subClassOf";
    private const string RdfsSubPropertyOf = "http://www.w3.org/2000/01/rdf-schema#subPropertyOf";
    private const string RdfsDatatype = "http://www.w3.org/2000/01/rdf-schema#Datatype";
    private const string OwlUnionOf = "http://www.w3.org/2002/07/owl#unionOf";
    private const string OwlClass = "http://www.w3.org/2002/07/owl#Class";
    private const string OwlObjectProperty = "http://www.w3.org/2002/07/owl#ObjectProperty";
    private const string OwlDatatypeProperty = "http://www.w3.org/2002/07/owl#DatatypeProperty";
    private const string OwlRestriction = "http://www.w3.org/2002/07/owl#Restriction";
    private const string OwlOnProperty = "http://www.w3.org/2002/07/owl#onProperty";
    private const string OwlAllValuesFrom = "http://www.w3.org/2002/07/owl#allValuesFrom";
    private const string OwlInverseOf = "http://www.w3.org/2002/07/owl#inverseOf";
    private const string OwlMinCardinality = "http://www.w3.org/2002/07/owl#minCardinality";
    private const string OwlCardinality = "http://www.w3.org/2002/07/owl#cardinality";
    private const string OwlIntersectionOf = "http://www.w3.org/2002/07/owl#intersectionOf";
    // Clears derived read-model memos (_propertiesMemo / _nodeTypesMemo). Every mutation that can
    // change a derived read calls this so the memos rebuild on the next read.
    private void InvalidateReadModels()
    {
        // Both memos must be cleared together: node definitions are built from the property list,
        // so a stale one would outlive the other.
        _propertiesMemo = null;
        _nodeTypesMemo = null;
    }

    // Namespace pinning for selective saves: the loaded domain's URI namespace (`urn:atlas:ontology:<segment>`).
    // Null when saving the whole graph (framework vocab `urn:atlas:vocab:`, or a single-file load). Also the
    // segment state: a domain/library load records the load path here; Save then keeps only its own-namespace triples.
    private string? _saveScopePrefix;

    /// <summary>True when unsaved ontology changes exist.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>UTC timestamp of the last successful save, or null if never saved.</summary>
    public DateTime? LastSavedAt { get; private set; }

    /// <summary>Name of the currently loaded ontology domain, or null if nothing is loaded.</summary>
    public string? CurrentDomainName { get; private set; }

    /// <summary>Path of the entry-point file that was loaded, or null if nothing has been loaded yet.</summary>
    public string? LoadedEntryPointPath =>
        _entryPointPath == null
            ? null
            : _entryPointSource is DiskContentSource disk
                ? Path.GetFullPath(Path.Combine(disk.RootPath, _entryPointPath.Replace('/', Path.DirectorySeparatorChar)))
                : _entryPointPath;

    private void MarkDirty()
    {
        // Only edits made through the store's own API count as unsaved changes; loading resets
        // dirtiness instead.
        IsDirty = true;
        // Drop the derived read-model memos; the next GetProperties/GetNodeTypes rebuilds.
        InvalidateReadModels();
    }

    /// <summary>
    /// Loads a single JSON-LD file and merges its triples into the ontology graph.
    /// Prefer <see cref="LoadDomain(string, string?)"/> for correct dependency ordering.
    /// </summary>
    public void LoadFile(string filePath)
    {
        // The source root is chosen by ChooseRepoRoot, so the logical path keeps up to two parent
        // folders for resolving relative references.
        var (source, rel) = DiskSourceForFile(filePath);
        LoadFile(source, rel);
    }

    public void LoadFile(IContentSource source, string relativePath)
    {
        // Paths are normalized before the entry-point comparison below, which is ordinal, so
        // differently spelled paths to the same file must agree.
        var rel = ContentPath.Normalize(relativePath);
        if (!source.Exists(rel))
            throw new FileNotFoundException($"JSON-LD file not found: {rel}");

        var json = source.ReadText(rel);
        var root = JObject.Parse(json);

        // The first file we load through the public entry points is treated as the
        // manifest for the domain/library being installed.
        // Prefer it over the author's flat @context (so reference URLs stay intact).
        if (string.Equals(rel, _entryPointPath, StringComparison.Ordinal) || _entryPointPath == null)
        {
            if (_entryPointPath == null)
            {
                _entryPointPath = rel;
                _entryPointSource = source;
                // The context is cloned because root["@context"] is overwritten with the resolved
                // form further down. Without the clone, Save would write inlined prefixes instead
                // of the original reference URLs.
                _originalContext = root["@context"]?.DeepClone();
            }
            // Record this catalog's own manifest prefix→URI declarations here. They round-trip via
            // `_originalContext` (NOT synthesized from this dictionary), so they stay OUT of `_libraryPrefixes`
            // (which is save-synthesis-only) — but they MUST be recorded so imported-library collection
            // can skip namespaces the entry point already declares.
            CollectContextPrefixes(source, root["@context"], rel, _entryPointPrefixes);
        }
        else
        {
            // Prefixes are collected from the raw context, before references are resolved, so only
            // prefixes this file declares inline are picked up.
            CollectImportedLibraryPrefixes(source, root["@context"], rel);
        }

        // Resolve any reference-based @context (string URLs / relative file paths /
        // arrays of references) into an inline dictionary so dotNetRDF's JSON-LD
        // parser can expand CURIEs. Without this the parser leaves CURIEs as
        // opaque strings, breaking ImportOntology for entry-point files that use
        // reference-style imports of vocab libraries.
        if (root["@context"] != null)
        {
            // Resolution happens after prefix collection on purpose; doing it earlier would make
            // every referenced library's prefixes look like this file's own.
            root["@context"] = ResolveContextReferences(source, root["@context"]!, rel);
        }

        var parser = new JsonLdParser();
        using var stringReader = new StringReader(root.ToString());
        // GraphHandler adds the parsed triples into the shared _graph, so files accumulate rather
        // than replace one another.
        parser.Load(new VDS.RDF.Parsing.Handlers.GraphHandler(_graph), stringReader);

        // Read models are invalidated without marking the store dirty, because freshly loaded
        // content matches what is on disk.
        InvalidateReadModels();
    }

    /// <summary>
    /// Scans an imported file's inline `@context` for prefix declarations whose URIs
    /// are not part of the standard RDF/RDFS/OWL/XSD set, and records them in
    /// <see cref="_libraryPrefixes"/> for inclusion in Save() output. This recovers
    /// manifest-declared prefixes (e.g. `sys:`, `atlas:`) that would otherwise survive
    /// only as opaque entries after dotNetRDF strips the combined context on Save().
    /// </summary>
    private void CollectImportedLibraryPrefixes(IContentSource source, JToken? context, string sourceFile)
    {
        // uriPrefix → first shortName seen for it, skipping well-known and framework vocab namespaces.
        var prefixes = new Dictionary<string, string>(StringComparer.Ordinal);

        // String references are not followed, so a prefix declared only in a referenced library
        // file is never credited to the importing file.
        WalkContextPrefixEntries(source, context, sourceFile, (shortName, uriPrefix) =>
        {
            if (string.IsNullOrEmpty(shortName) || string.IsNullOrEmpty(uriPrefix)) return;
            if (WellKnownPrefixes.ContainsKey(shortName)) return;
            // The framework vocab namespace is excluded because save output already resolves it
            // through the entry point's context.
            if (uriPrefix == "urn:atlas:vocab:") return;
            // Keyed by URI, and the first short name wins. A second alias for the same namespace
            // in a later file is ignored.
            prefixes.TryAdd(uriPrefix, shortName);
        }, followFileReferences: false);

        // Move the collected prefixes onto the library dictionary used at save time,
        // skipping URIs the entry-point file already declares.
        foreach (var (uri, name) in prefixes)
        {
            // TryAdd keeps the name from the earliest file that declared the URI, across all
            // imports.
            if (!_entryPointPrefixes.Contains(uri)) _libraryPrefixes.TryAdd(uri, name);
        }
    }

    /// <summary>
    /// Records every namespace URI declared inline in a `@context` token into <paramref name="sink"/>.
    /// </summary>
    private void CollectContextPrefixes(IContentSource source, JToken? context, string sourceFile, HashSet<string> sink)
    {
        // Only inline declarations are recorded; string references are skipped because
        // followFileReferences is false.
        WalkContextPrefixEntries(source, context, sourceFile, (_, uriPrefix) =>
        {
            if (!string.IsNullOrEmpty(uriPrefix)) sink.Add(uriPrefix);
        }, followFileReferences: false);
    }

    private void WalkContextPrefixEntries(IContentSource source, JToken? context, string sourceFile, Action<string, string> emit, bool followFileReferences = true)
    {
        // A missing context yields nothing, and a context that is an array is walked element by
        // element in order.
        if (context == null) return;

        if (context is JArray arr)
        {
            foreach (var item in arr) WalkContextPrefixEntries(source, item, sourceFile, emit, followFileReferences);
            return;
        }

        if (context is JValue val && val.Type == JTokenType.String)
        {
            // With following disabled, a reference contributes nothing here, not even the
            // referenced file's inline prefixes.
            if (!followFileReferences) return;
            var refUrl = val.Value<string>();
            if (refUrl != null && IsLocalFilePath(refUrl))
            {
                // The reference is resolved relative to the file that contains it. Nested
                // references therefore chain from each referring file's own location.
                var refPath = ContentPath.ResolveRelative(sourceFile, refUrl);
                if (source.Exists(refPath) && source.TryReadText(refPath, out var refJson) && refJson != null)
                {
                    try
                    {
                        var refRoot = JObject.Parse(refJson);
                        WalkContextPrefixEntries(source, refRoot["@context"], refPath, emit, followFileReferences);
                    }
                    catch
                    {
                    }
                }
            }

            return;
        }

        if (context is JObject obj)
        {
            foreach (var prop in obj.Properties())
            {
                // Keywords such as @vocab and @base are not prefixes. Terms mapped to an object
                // (expanded term definitions) are also skipped, because only string values are
                // treated as namespace URIs.
                if (prop.Name.StartsWith("@", StringComparison.Ordinal)) continue;
                if (prop.Value is JValue propVal && propVal.Type == JTokenType.String)
                {
                    var namespaceUri = propVal.Value<string>();
                    if (!string.IsNullOrEmpty(namespaceUri)) emit(prop.Name, namespaceUri);
                }
            }
        }
    }

    /// <summary>
    /// Loads a domain directory in manifest ontology.jsonld / domain.jsonld dependency order.
    /// Whichever manifest name is present wins; both names produce identical behavior.
    /// </summary>
    public void LoadDomain(string domainPath, string? domainName = null)
    {
        var (source, rel) = DiskSourceForDirectory(domainPath);
        // The trailing separator is trimmed first, so ".../domains/env/" still yields "env" rather
        // than an empty name.
        LoadDomain(source, rel, domainName ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(domainPath))));
    }

    public void LoadDomain(IContentSource source, string domainRelativePath, string? domainName = null)
    {
        var rel = ContentPath.Normalize(domainRelativePath);
        var resolver = new DependencyResolver();
        // Files come back in dependency order, so each file is parsed after the ones it relies on.
        var loadOrder = resolver.ResolveDomainLoadOrder(source, rel);

        // Capture the domain's original @context from its manifest before loading,
        // so Save() can return the original prefix definitions rather than the merged graph context.
        // When LoadDomain is called directly (without the lifecycle layer loading a library first),
        // merging contexts across domains can cause prefix collisions. Using the domain's own @context
        // keeps replay scoped to that domain.
        var ontologyPath = ContentPath.Normalize(rel + "/ontology.jsonld");
        // When ontology.jsonld is missing, the entry point stays unset here, and the first file in
        // loadOrder becomes the entry point through LoadFile.
        if (source.Exists(ontologyPath))
        {
            // Setting _entryPointPath before the loop means that when this manifest is loaded, it
            // is treated as the entry point, not as an imported library.
            _entryPointPath = ontologyPath;
            _entryPointSource = source;
            var ontologyJson = source.ReadText(ontologyPath);
            var ontologyOriginal = JObject.Parse(ontologyJson);
            _originalContext = ontologyOriginal["@context"]?.DeepClone();
        }

        foreach (var file in loadOrder)
            LoadFile(source, file);

        CurrentDomainName = domainName ?? LastSegment(rel);
        // Domain namespace scope for selective saves: `urn:atlas:ontology:<domain-directory>`,
        // matching the lifecycle convention (lifecycle.ShortName from the domain folder name).
        _saveScopePrefix = "urn:atlas:ontology:" + CurrentDomainName;
        // Loading replays content from disk, so any dirtiness from earlier edits is cleared here.
        IsDirty = false;
    }

    /// <summary>
    /// Loads a library JSON-LD file (with dependency resolution if it has owl:imports)
    /// and sets the current domain name accordingly.
    /// </summary>
    public void LoadLibrary(string libraryFilePath)
    {
        var (source, rel) = DiskSourceForFile(libraryFilePath);
        LoadLibrary(source, rel);
        // This overrides the stem the inner overload set, using the OS file name without its
        // extension.
        CurrentDomainName = Path.GetFileNameWithoutExtension(libraryFilePath);
        IsDirty = false;
    }

    public void LoadLibrary(IContentSource source, string libraryRelativePath)
    {
        var rel = ContentPath.Normalize(libraryRelativePath);
        // For "libs/measurement.jsonld" the stem is "measurement", and the conventional prefix is
        // "urn:atlas:ontology:measurement:".
        var stem = StemWithoutExtension(LastSegment(rel));

        // Install-model convention: if the entry-point file is in scope (its `urn:atlas:ontology:<stem>:` namespace),
        // load its dependency-resolved file set and pin that scope for selective saves.
        // Otherwise (top-level ontology.jsonld, arbitrary user-chosen file), legacy full-graph behavior.
        if (!source.Exists(rel))
            throw new FileNotFoundException($"JSON-LD file not found: {rel}");

        var json = source.ReadText(rel);
        var entryJson = JObject.Parse(json);

        var conventionalPrefixUri = "urn:atlas:ontology:" + stem + ":";
        // A file that fails the scope test loads as a single flat file and leaves _saveScopePrefix
        // as it was.
        if (!IsConventionallyScoped(source, entryJson, rel, stem, conventionalPrefixUri))
        {
            LoadFile(source, rel);
            CurrentDomainName = stem;
            IsDirty = false;
            return;
        }

        var resolver = new DependencyResolver();
        var loadOrder = resolver.ResolveLoadOrder(source, rel);

        _entryPointPath = rel;
        _entryPointSource = source;
        // The entry point's raw context is captured before LoadFile rewrites its own parsed copy,
        // so reference URLs survive into Save.
        _originalContext = entryJson["@context"]?.DeepClone();

        foreach (var file in loadOrder)
            LoadFile(source, file);

        CurrentDomainName = stem;
        // The pinned scope has no trailing colon; IsSubjectOutsideSaveScope adds the ":" boundary
        // itself.
        _saveScopePrefix = "urn:atlas:ontology:" + stem;
        IsDirty = false;
    }

    /// <summary>
    /// True when the parsed entry-point JSON inline-declares the expected `urn:atlas:ontology:<stem>:` namespace and
    /// every subject it holds (the root node, or each `@graph` node, plus nested identified nodes) lies inside
    /// `urn:atlas:ontology:<stem>`. Files that don't qualify (e.g. a registry of file references) load flat via
    /// <c>LoadFile</c>. Checks parsed JSON, NOT raw text: comments or descriptions containing the URI don't count.
    /// </summary>
    private bool IsConventionallyScoped(IContentSource source, JObject entryJson, string libraryFilePath, string stem, string conventionalPrefix)
    {
        var inlinePrefixes = new Dictionary<string, string>();
        WalkContextPrefixEntries(source, entryJson["@context"], libraryFilePath, (shortName, uriPrefix) =>
        {
            if (!string.IsNullOrEmpty(shortName) && !string.IsNullOrEmpty(uriPrefix))
                inlinePrefixes.TryAdd(shortName, uriPrefix);
        }, followFileReferences: false);
        // Some inline prefix must map to exactly the conventional URI, trailing colon included. A
        // reference-only context never passes.
        if (!inlinePrefixes.ContainsValue(conventionalPrefix)) return false;

        // Every subject must sit in the conventional namespace — a single root node, or each `@graph` node.
        var ontologyDeclarationUri = "urn:atlas:ontology:" + stem;
        // Without @graph, the document object itself is the single subject node.
        IEnumerable<JToken> nodes = entryJson["@graph"] is JArray graphArr ? graphArr : new JToken[] { entryJson };
        foreach (var node in nodes)
        {
            // Any graph entry without a string @id disqualifies the file, so blank-node subjects
            // at the top level force a flat load.
            if (!(node is JObject obj)) return false;
            if (!(obj["@id"] is JValue idVal && idVal.Type == JTokenType.String)) return false;
            if (!SubjectIdInScope(idVal.Value<string>()!, inlinePrefixes, ontologyDeclarationUri, conventionalPrefix)) return false;
            foreach (var prop in obj.Properties())
            {
                var k = prop.Name;
                if (k == "@id" || k == "@context") continue;
                // Nested values are checked too, so an embedded node with its own identity outside
                // the namespace also disqualifies the file.
                if (!NestedSubjectsInScope(prop.Value, inlinePrefixes, ontologyDeclarationUri, conventionalPrefix)) return false;
            }
        }
        return true;
    }

    private static bool SubjectIdInScope(string id, Dictionary<string, string> inlinePrefixes, string ontologyDeclarationUri, string conventionalPrefix)
    {
        // Resolve via inline prefix + well-known set; an id that doesn't expand through either is still in
        // scope iff it starts with the conventional prefix verbatim.
        var colon = id.IndexOf(':');
        // An id with no colon, or one that starts with a colon, can never be in scope.
        if (colon <= 0) return false;
        string full;
        // An inline prefix takes priority over a well-known one of the same name.
        if (inlinePrefixes.TryGetValue(id[..colon], out var inlineUri)) full = inlineUri + id[(colon + 1)..];
        else if (WellKnownPrefixes.TryGetValue(id[..colon], out var wellKnown)) full = wellKnown + id[(colon + 1)..];
        else full = id; // no known prefix: compare the id as written
        // For stem "core", both "urn:atlas:ontology:core" and "urn:atlas:ontology:core:Pump" pass,
        // but "urn:atlas:ontology:corex" fails.
        return full == ontologyDeclarationUri || full.StartsWith(conventionalPrefix, StringComparison.Ordinal);
    }

    private static bool NestedSubjectsInScope(JToken value, Dictionary<string, string> inlinePrefixes, string ontologyDeclarationUri, string conventionalPrefix)
    {
        if (value is JArray arr)
        {
            foreach (var item in arr)
                if (!NestedSubjectsInScope(item, inlinePrefixes, ontologyDeclarationUri, conventionalPrefix)) return false;
            return true;
        }
        if (!(value is JObject obj)) return true;
        // Any @reverse block puts the file out of scope, whatever it contains.
        if (obj.ContainsKey("@reverse")) return false;
        // An object holding only @id is a reference to another node, not a subject, so it may
        // point outside the namespace.
        if (obj.TryGetValue("@id", out var idToken) && obj.Count > 1)
        {
            if (!(idToken is JValue idVal && idVal.Type == JTokenType.String)) return false;
            if (!SubjectIdInScope(idVal.Value<string>()!, inlinePrefixes, ontologyDeclarationUri, conventionalPrefix)) return false;
        }
        foreach (var prop in obj.Properties())
        {
            if (prop.Name == "@id") continue;
            if (!NestedSubjectsInScope(prop.Value, inlinePrefixes, ontologyDeclarationUri, conventionalPrefix)) return false;
        }
        return true;
    }

    /// <summary>Loads all JSON-LD files under a directory, recursively. Ignores file names — vocabulary is derived from content (@type, @id). Prefer <see cref="LoadDomain(string, string?)"/> when dependency order matters.</summary>
    public void LoadDirectory(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
            throw new DirectoryNotFoundException($"Directory not found: {directoryPath}");

        var (source, rel) = DiskSourceForDirectory(directoryPath);
        var files = source.List(rel, "*.jsonld", recursive: true);
        if (files.Count == 0)
            throw new InvalidOperationException($"No .jsonld files found in: {directoryPath}");

        foreach (var file in files)
            LoadFile(source, file);
    }

    private static (IContentSource source, string rel) DiskSourceForFile(string filePath)
    {
        var full = Path.GetFullPath(filePath);
        // For a root path, GetDirectoryName returns null, and the path itself is used as the base.
        var baseDir = Path.GetDirectoryName(full) ?? full;
        var root = ChooseRepoRoot(baseDir);
        return (new DiskContentSource(root), ToLogical(root, full));
    }

    private static (IContentSource source, string rel) DiskSourceForDirectory(string directoryPath)
    {
        var full = Path.GetFullPath(directoryPath);
        var root = ChooseRepoRoot(full);
        return (new DiskContentSource(root), ToLogical(root, full));
    }

    // When the user picks e.g. .../AtlasAgent/domains/environment_core, the common ancestor
    // link is two levels up (where relationships.jsonld refers to domain paths).
    private static string ChooseRepoRoot(string baseDir)
    {
        // For "/r/AtlasAgent/domains/env/file.jsonld", the base is ".../env" and the root is
        // "/r/AtlasAgent". Near the filesystem root, the nearest existing ancestor is used
        // instead.
        var grandparent = Path.GetDirectoryName(Path.GetDirectoryName(baseDir));
        var parent = Path.GetDirectoryName(baseDir);
        return grandparent ?? parent ?? baseDir;
    }

    private static string ToLogical(string root, string fullPath) =>
        ContentPath.Normalize(Path.GetRelativePath(root, fullPath).Replace('\\', '/'));

    private static string LastSegment(string logicalPath)
    {
        var slash = logicalPath.LastIndexOf('/');
        // "domains/env" gives "env", and a path with no slash is returned whole.
        return slash >= 0 ? logicalPath[(slash + 1)..] : logicalPath;
    }

    private static string StemWithoutExtension(string fileName)
    {
        var dot = fileName.LastIndexOf('.');
        // Only the last dot is cut, so "a.b.jsonld" gives "a.b" and ".jsonld" gives an empty stem.
        return dot >= 0 ? fileName[..dot] : fileName;
    }

    /// <summary>
    /// Returns a snapshot of the current ontology graph.
    /// The caller can query this without holding any lock.
    /// </summary>
    internal IGraph SnapshotGraph()
    {
        var snapshot = new Graph();
        // Merge copies the triples into a new graph, so later edits to _graph do not show up in
        // the snapshot.
        snapshot.Merge(_graph);
        return snapshot;
    }

    /// <summary>Saves the ontology triples to a file as JSON-LD with blank nodes inlined and context preserved.</summary>
    public void Save(string filePath)
    {
        // Selective save: when a domain/library scope is pinned, write only its own-namespace triples;
        // otherwise write the whole graph.
        IGraph toSave;
        if (_saveScopePrefix == null)
        {
            toSave = _graph;
        }
        else
        {
            toSave = BuildScopedGraph();
        }

        // Step 1: Serialize the ontology triples to JSON-LD (clean @graph, no metadata).
        var ontologyStore = new TripleStore();
        ontologyStore.Add(toSave);
        var ontologyWriter = new JsonLdWriter();
        var ontologyGraph = ontologyWriter.SerializeStore(ontologyStore);

        // Step 2: Resolve the original @context (preserving prefix definitions), relative to the target file.
        // If nothing was ever loaded, build a context from the graph's domain prefixes instead.
        // Step 3: Compact using that context.
        var (source, rel) = DiskSourceForFile(filePath);
        // The resolved context is used only for compaction, because the JSON-LD processor needs
        // inline prefixes. The file itself gets the unresolved original.
        var rawJson = (_originalContext != null
            ? ResolveContextReferences(source, _originalContext, rel)
            : BuildContextWithDomainPrefixes(_graph)
        );
        var compacted = JsonLdProcessor.Compact(ontologyGraph, rawJson, new JsonLdProcessorOptions());

        // Step 4: Extract the compacted @graph and inline blank nodes.
        var graphArray = compacted["@graph"];
        if (graphArray == null)
        {
            // A document holding exactly one root node compacts to no @graph; wrap its
            // top-level properties (minus @context) as the single node of the graph.
            graphArray = new JArray(new JObject(compacted.Children<JProperty>().Where(p => p.Name != "@context")));
        }

        // Blank nodes are inlined before sorting, so only named or top-level nodes take part in
        // the ordering.
        var nodes = InlineBlankNodes((JArray)graphArray);

        // Head-order pass: sort the graph so the ontology declaration node lands at the HEAD of the file's
        // `@graph`. `OrderBy + ThenBy` is a stable sort over a deterministic per-node composite key:
        // rank 0 = ontology declaration, rank 1 = everything else, then `@id` as a tie-breaker — so
        // equal-rank siblings emit in deterministic order across saves of the same source.
        var sortedNodes = new JArray(
            nodes.Children<JObject>()
                .OrderBy(obj => IsOntologyDeclaration(obj) ? 0 : 1)
                .ThenBy(obj => obj["@id"]?.ToString() ?? "", StringComparer.Ordinal)
        );

        // Boolean-coerced terms are read from the resolved context, because the original may hold
        // only references.
        var booleanTerms = CollectBooleanCoercedTerms(rawJson);
        var finalGraph = new JArray(sortedNodes.Select(entry => Canonicalize(entry, booleanTerms)));

        // Step 5: Build the final document. Use the original @context when available
        // so prefix definitions (including remote references) are preserved exactly.
        var context = (_originalContext ?? BuildContextWithDomainPrefixes(_graph))!;
        var result = new JObject
        {
            ["@context"] = context.DeepClone(),
            ["@graph"] = finalGraph
        };

        var dir = Path.GetDirectoryName(filePath);
        if (dir != null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllText(filePath, PrettyPrintJsonLd(result));
        // IsDirty and LastSavedAt change only after the write succeeds; if the write throws, they
        // keep their previous values.
        IsDirty = false;
        LastSavedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// True when a subject URI lies outside the selective-save namespace scope — the domain/library's declared
    /// <c>urn:atlas:ontology:&lt;domain&gt;</c> namespace and its <c>:</c>-separated children.
    /// Always false when no scope is pinned.
    /// </summary>
    public bool IsSubjectOutsideSaveScope(string uri) =>
        _saveScopePrefix != null
        && uri != _saveScopePrefix
        && !uri.StartsWith(_saveScopePrefix + ":", StringComparison.Ordinal);

    /// <summary>Clears the store back to empty.</summary>
    public void Clear()
    {
        _graph.Clear();
        _originalContext = null;
        _entryPointPath = null;
        _entryPointSource = null;
        _saveScopePrefix = null;
        // Both prefix collections are cleared along with the entry point, because they are only
        // meaningful relative to it.
        _libraryPrefixes.Clear();
        _entryPointPrefixes.Clear();
        CurrentDomainName = null;
        IsDirty = false;
        LastSavedAt = null;
        InvalidateReadModels();
    }

    public IEnumerable<string> GetDirectSuperClasses(string uri)
    {
        // new Uri throws for relative or malformed strings, so callers must pass absolute URIs.
        var ontologyClass = _graph.CreateOntologyClass(new Uri(uri));
        var allSupers = ontologyClass.SuperClasses
            .Select(sc => sc.Resource)
            .OfType<IUriNode>()
            .Select(n => n.Uri.ToString());

        return allSupers;
    }

    /// <summary>
    /// Asserted-only direct superclasses: returns only the explicit `rdfs:subClassOf`
    /// values for <paramref name="uri"/>. Sibling of <see cref="GetDirectSuperClasses"/>.
    /// </summary>
    private IEnumerable<string> GetAssertedSuperClassUris(string uri) =>
        GetObjectUris(uri, RdfsSubClassOf);

    public IEnumerable<string> GetAllClassUris() => GetSubjectUrisByType(OwlClass);

    /// <summary>
    /// Returns a human-friendly description of what the given URI identifies in the ontology:
    /// "Type", "Data Type", "Function", "Property", "Relationship", etc.
    /// Returns null if the URI is not an ontology subject (e.g. an instance node).
    /// Priority: compound type &gt; relationship &gt; node type &gt; property &gt; function &gt; unknown.
    /// Compound types and relationships are checked before node types because they may also
    /// be rdfs:subClassOf ancestors of node types (e.g. GlobalEvent subClassOf CompoundPropertyType)
    /// and must not be classified as node Types.
    /// </summary>
    public string? DescribeSubjectKind(string uri)
    {
        // Order matters: enum and compound types may also descend from NodeBase, so they are
        // classified before the node-type check.
        if (GetEnumType(uri) != null) return "Enumeration Type";
        if (GetCompoundType(uri) != null) return "Data Type";
        if (RelationshipExists(uri)) return "Relationship";
        if (NodeTypeExists(uri)) return "Type";
        if (PropertyExists(uri)) return "Property";
        if (FunctionExists(uri)) return "Function";
        // Fallback: URI appears as a subject in the graph (any triple) — treat as a generic element
        var node = _graph.GetUriNode(new Uri(uri));
        // A URI used only as an object, never as a subject, still returns null here.
        if (node != null && _graph.GetTriplesWithSubject(node).Any())
            return "element";
        return null;
    }

    public IEnumerable<NodeDefinition> GetNodeTypes()
    {
        // GetNodeType assembles a rich NodeDefinition per type (label/comment/parents, relationship
        // restrictions, and every inherited+own property). Memoize the whole list until the next
        // mutation clears it (see InvalidateReadModels), so repeated reads pay one scan.
        return _nodeTypesMemo ??= BuildNodeTypes().ToList();
    }

    private IEnumerable<NodeDefinition> BuildNodeTypes()
    {
        var propByUri = new Dictionary<string, PropertyDefinition>(StringComparer.Ordinal);
        // TryAdd keeps the first definition for a URI, in case the property list repeats it.
        foreach (var p in GetProperties())
            propByUri.TryAdd(p.Uri, p);

        // These sets are computed once per build and shared across every node definition.
        var enumMarked = GetAllSubClassUris("urn:atlas:vocab:EnumerationType").ToHashSet(StringComparer.Ordinal);
        var compoundMarked = GetAllSubClassUris("urn:atlas:vocab:CompoundPropertyType").ToHashSet(StringComparer.Ordinal);

        foreach (var uri in GetAllSubClassUris("urn:atlas:vocab:NodeBase"))
        {
            // Skip framework vocab types that leak through from dependency files (Core/Information/Measurement
            // and the message bases). These are metamodel types, not domain types.
            if (uri.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal))
                continue;

            yield return BuildNodeDefinition(uri, propByUri, enumMarked, compoundMarked);
        }
    }

    public NodeDefinition? GetNodeType(string uri)
    {
        if (!IsSubClassOf(uri, "urn:atlas:vocab:NodeBase"))
            return null;

        // No precomputed lookups are passed, so a single query does not pay for a scan of every
        // property.
        return BuildNodeDefinition(uri, null, null, null);
    }

    public bool NodeTypeExists(string uri) => IsSubClassOf(uri, "urn:atlas:vocab:NodeBase");

    public bool CompoundTypeExists(string uri) => IsSubClassOf(uri, "urn:atlas:vocab:CompoundPropertyType");

    public void AddNodeType(NodeDefinition node)
    {
        // Earlier scalar values are retracted first, so re-adding an existing type replaces its
        // label, comment and flags rather than piling them up.
        RetractNodeTypeScalars(node.Uri);

        var cls = _graph.CreateOntologyClass(new Uri(node.Uri));
        cls.AddType(new Uri(OwlClass));

        var parentUri = !string.IsNullOrEmpty(node.ParentType)
            ? node.ParentType : "urn:atlas:vocab:NodeBase";
        cls.AddSuperClass(_graph.CreateOntologyClass(new Uri(parentUri)));

        if (!string.IsNullOrEmpty(node.Label))
            cls.AddLabel(node.Label);

        if (!string.IsNullOrEmpty(node.Comment))
            cls.AddComment(node.Comment);

        if (node.IsAbstract)
            AssertBooleanTriple(node.Uri, "urn:atlas:vocab:isAbstract", true);

        MarkDirty();
    }

    public void RemoveNodeType(string uri)
    {
        // Only URIs classified as plain "Type" are removed. Anything classified first as an
        // enumeration, data type or relationship is left untouched, with no change to dirtiness.
        if (DescribeSubjectKind(uri) != "Type") return;

        RetractRelationship(uri);
        MarkDirty();
    }
}
