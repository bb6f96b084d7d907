using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;
using Selravo.Atlas.QueryEngine;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Aggregate facade over the ontology store (TBO) and instance map store (TBIM).
/// Coordinates loading, saving, and structural validation across both stores.
/// See OBJM.md §4.2.
/// </summary>
public class AtlasPersistence
{
    private readonly IOntologyStore _ontologyStore;
    private readonly IInstanceMapStore _instanceMapStore;
    private readonly ValidationPipeline _validationPipeline;
    private readonly IExternalDataStore? _externalDataStore;
    private readonly ILogger _log;

    /// <summary>True if either store has unsaved changes.</summary>
    public bool IsDirty => _ontologyStore.IsDirty || _instanceMapStore.IsDirty;

    /// <summary>Timestamp of the last save, or null if never saved.</summary>
    public DateTime? LastSavedAt => _ontologyStore.LastSavedAt;

    /// <summary>The name of the currently loaded directory, or null if loaded from a single file.</summary>
    public string? CurrentDomainName => _ontologyStore.CurrentDomainName;
    public IOntologyStore Ontology => _ontologyStore;
    public IInstanceMapStore InstanceMaps => _instanceMapStore;

    /// <summary>
    /// This overload builds the pipeline with no connector registry and no external data store.
    /// Rowset templates are never fetched on this path.
    /// </summary>
    public AtlasPersistence(IOntologyStore ontologyStore, IInstanceMapStore instanceMapStore)
        : this(ontologyStore, instanceMapStore, BuildDefaultPipeline(ontologyStore, instanceMapStore, connectorRegistry: null, externalDataStore: null), externalDataStore: null)
    {
    }

    /// <summary>Convenience ctor that wires the validation pipeline from the connector registry, so the
    /// TBIM-TFM-001 connector-registered / argument-count / field-projection rules run. The pre-expanded
    /// map is supplied separately via <see cref="ValidateAsync"/>; connector content-validation is not
    /// run on this overload (the call-time validation ctor switches it on via an explicit pipeline).</summary>
    public AtlasPersistence(
        IOntologyStore ontologyStore,
        IInstanceMapStore instanceMapStore,
        IConnectorRegistry? connectorRegistry,
        IExternalDataStore? externalDataStore,
        ILogger? log = null)
        : this(ontologyStore, instanceMapStore,
               BuildDefaultPipeline(ontologyStore, instanceMapStore, connectorRegistry, externalDataStore),
               externalDataStore, log)
    {
    }

    /// <summary>
    /// Internal-style ctor for callers that need precise control over the validation pipeline —
    /// the default is 7-stage; providers that pre-expand instance maps can override per-call via
    /// <see cref="ValidateAsync"/>.
    /// </summary>
    public AtlasPersistence(
        IOntologyStore ontologyStore,
        IInstanceMapStore instanceMapStore,
        ValidationPipeline validationPipeline,
        IExternalDataStore? externalDataStore = null,
        ILogger? log = null)
    {
        _ontologyStore = ontologyStore;
        _instanceMapStore = instanceMapStore;
        _validationPipeline = validationPipeline;
        _externalDataStore = externalDataStore;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>Creates AtlasPersistence with fresh empty stores and the default 7-stage pipeline (no connector wiring).</summary>
    public AtlasPersistence()
        : this(new OntologyStore(), new InstanceMapStore())
    {
    }

    private static ValidationPipeline BuildDefaultPipeline(
        IOntologyStore ontologyStore,
        IInstanceMapStore instanceMapStore,
        IConnectorRegistry? connectorRegistry,
        IExternalDataStore? externalDataStore)
    {
        // The same suggestion service and walker instances are shared by every rule and by the
        // pipeline, so they all see one view of the subclass hierarchy.
        var uriSuggestions = new UriSuggestionService(3, 0.34);
        var subClassOfWalker = new SubClassOfWalker(ontologyStore);
        // The array order is the order in which the rules are handed to the pipeline. Ontology
        // rules are listed before the instance rules that depend on them.
        var rules = new IValidationRule[]
        {
            new OntologyFormatRules(ontologyStore),
            new OntologySemanticRules(ontologyStore, uriSuggestions, subClassOfWalker),
            new InstanceFormatRules(instanceMapStore),
            new InstanceTransformsFormatRules(),             // TBIM-TF-Transforms structural rules
            new InstanceTypeRules(ontologyStore, instanceMapStore, uriSuggestions, subClassOfWalker),
            new InstancePropertyRules(ontologyStore, instanceMapStore, uriSuggestions, subClassOfWalker, null),
            new InstanceRelationshipRules(ontologyStore, instanceMapStore, uriSuggestions, subClassOfWalker),
            new InstanceContainmentCycleRule(ontologyStore, instanceMapStore),
            // TBIM-TFM-001 vtable-level connector checks, switched on for callers that pass a registry.
            new InstanceTransformsSemanticRules(connectorRegistry)
        };
        return new ValidationPipeline(rules, uriSuggestions, subClassOfWalker, externalDataStore);
    }

    /// <summary>Loads the ontology from a file, replacing current ontology state.</summary>
    public void LoadOntology(string filePath)
    {
        _ontologyStore.LoadFile(filePath);
    }

    /// <summary>
    /// Loads a per-domain bundle — ontology classes plus instance maps — from a folder layout under <paramref name="domainPath"/>:
    /// <c>&lt;domainPath&gt;/Ontology/*.tbo</c> (classes) and <c>&lt;domainPath&gt;/Instances/*.tbim</c> (rows). Used by the
    /// per-Domain compile flow (see <c>Selravo.Atlas.Services.Kernel.Compilation.WorldCompilationService</c>).
    /// </summary>
    /// <param name="domainPath">The directory containing the <c>Ontology</c>/<c>Instances</c> subfolders.</param>
    /// <param name="domainName">When non-null, stamped onto every loaded class via <c>Atlas:sourceDomain</c> on
    /// both stores. Null leaves the stamp off — fine for direct tooling paths that don't need the per-Domain
    /// scoping that <c>OntologyStore.DomainStampedClassUris(domainName)</c> / <c>DomainStampedRuleNamespaces(domainName)</c> expose.</param>
    public void LoadDomain(string domainPath, string? domainName = null)
    {
        // The ontology is loaded before the instance maps, so the maps are read after the classes
        // they may refer to are in place.
        _ontologyStore.LoadDomain(domainPath, domainName);
        _instanceMapStore.LoadDomain(domainPath, domainName);
    }

    /// <summary>
    /// Treefish phase B overload of <see cref="LoadDomain(string, string?)"/>: reads the Domain bundle
    /// from <paramref name="source"/> at <paramref name="domainRelativePath"/> — pinned to a branch tip
    /// for a compile, or Head for Atlas's runtime store.
    /// </summary>
    public void LoadDomain(IContentSource source, string domainRelativePath, string? domainName = null)
    {
        _ontologyStore.LoadDomain(source, domainRelativePath, domainName);
        _instanceMapStore.LoadDomain(source, domainRelativePath, domainName);
    }

    /// <summary>
    /// Loads a Library — a shared TBO ontology at a content-relative file path (in git terms the
    /// branch-tip blob <c>domains/_libraries/&lt;name&gt;.tbo</c>). Libraries are substrate data: classes,
    /// rules and namespaces they declare are framework-wide (not per-Domain), and the Library's instance
    /// maps are deliberately NOT loaded (only consumer Domains populate state). Resolution of the
    /// <paramref name="libraryRelativePath"/> against a Domain context belongs to
    /// <c>Atlas:libraryReferences</c> wiring (deferred); callers pass it directly here.
    ///
    /// Stamped with <c>Atlas:sourceDomain</c> = the Library name (the <c>.tbo</c> filename stem). The
    /// structural validator seeds a per-load stamp set from this URI at <c>ValidateStructure()</c> time
    /// so cross-axis post-Merge checks can identify Library-owned TBIM surface without a Library-vs-Domain
    /// enumeration kind — see spec §"TBIM-TFM-001 — Column → property mapping" cross-axis detection.
    /// </summary>
    public void LoadLibrary(string libraryFilePath)
    {
        _ontologyStore.LoadLibrary(libraryFilePath);
    }

    /// <summary>Content-source-backed Library load — see <see cref="LoadLibrary(string)"/>.</summary>
    public void LoadLibrary(IContentSource source, string libraryRelativePath)
    {
        _ontologyStore.LoadLibrary(source, libraryRelativePath);
    }

    /// <summary>Loads all .tbo and .tbis files found recursively under a directory (legacy bulk shape).</summary>
    public void LoadDirectory(string directoryPath)
    {
        _ontologyStore.LoadDirectory(directoryPath);
    }

    /// <summary>Saves the ontology to a file path.</summary>
    public void SaveOntology(string filePath)
    {
        _ontologyStore.Save(filePath);
    }

    /// <summary>Saves all instance maps to their .tbis files in the specified directory.</summary>
    public void SaveInstanceMaps(string instancesDirectory)
    {
        _instanceMapStore.SaveAll(instancesDirectory);
    }

    /// <summary>
    /// Expands all instance maps into concrete instance rows.
    /// Rowset-template maps are placeholder-only here — use the async variant when external data is needed.
    /// </summary>
    public IEnumerable<ExpandedInstance> ExpandAll()
    {
        var allMaps = _instanceMapStore.GetAllInstanceMaps();
        return InstanceMapExpander.ExpandAll(allMaps);
    }

    /// <summary>
    /// Async variant of <see cref="ExpandAll"/> that resolves rowset-template maps through
    /// the configured <see cref="IExternalDataStore"/> — TBIM-TER §5. Static-map expansion
    /// matches the synchronous variant byte-for-byte (US2 regression backstop).
    /// </summary>
    public async System.Threading.Tasks.ValueTask<IReadOnlyList<ExpandedInstance>> ExpandAllAsync(
        System.Threading.CancellationToken ct = default)
    {
        // With no external data store, no fetcher is created, and rowset-template maps add no rows
        // to the result.
        var fetcher = _externalDataStore is null
            ? null
            : new RowsetFetcher(_externalDataStore);

        var result = new List<ExpandedInstance>();
        foreach (var stem in _instanceMapStore.GetFiles())
        {
            foreach (var def in _instanceMapStore.GetInstanceMaps(stem))
            {
                switch (InstanceMapExpander.DetectMode(def))
                {
                    case InstanceMapMode.RowsetTemplate:
                        // An unfetched template adds nothing, so the result holds static rows
                        // only, not placeholders.
                        if (fetcher is null)
                            break; // no fetcher wired — placeholder/empty
                        result.AddRange(await InstanceMapExpander.ExpandAsync(def, fetcher, _log, ct));
                        break;
                    default:
                        result.AddRange(InstanceMapExpander.Expand(def));
                        break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Validates both stores, cross-references them, and returns all diagnostics.
    /// Result.Error is set if any errors were found.
    /// </summary>
    public ValidationResult Validate()
    {
        return _validationPipeline.Run(_ontologyStore, _instanceMapStore, null, null);
    }

    /// <summary>
    /// Validates both stores with optional pre-expanded external data (Stage 6 input).
    /// Async because rowset-template instance maps need to resolve their fetch: URI via
    /// the configured <see cref="IExternalDataStore"/> — see TBIM-TER §5 / Phase 3, OBJM R10.
    /// </summary>
    /// <param name="functionRegistry">Optional registry — Stage 7 (semantic call-shape) is skipped when null.
    /// Callers typically resolve from <c>SubstrateCapabilityIndex.FunctionRegistry</c> after <c>BuildAsync</c>.</param>
    public async System.Threading.Tasks.ValueTask<ValidationResult> ValidateAsync(
        Selravo.Atlas.QueryEngine.IFunctionRegistry? functionRegistry = null,
        System.Threading.CancellationToken ct = default)
    {
        // The key is the file stem plus the definition's position within that file. It must match
        // the order GetInstanceMaps returns, so the list is captured once per stem.
        var preExpanded = new Dictionary<(string Stem, int Index), IReadOnlyList<ExpandedInstance>>();

        var fetcher = _externalDataStore is null
            ? null
            : new RowsetFetcher(_externalDataStore);

        // Without a store the dictionary stays empty, which is still passed through, unlike the
        // null that Validate passes.
        if (fetcher is not null)
        {
            foreach (var stem in _instanceMapStore.GetFiles())
            {
                var defs = _instanceMapStore.GetInstanceMaps(stem).ToList();
                for (int di = 0; di < defs.Count; di++)
                {
                    if (InstanceMapExpander.DetectMode(defs[di]) != InstanceMapMode.RowsetTemplate)
                        continue;
                    try
                    {
                        var rows = await InstanceMapExpander.ExpandAsync(defs[di], fetcher, _log, ct);
                        preExpanded[(stem, di)] = rows;
                    }
                    catch (Exception ex)
                    {
                        // Fetch failures are already diagnosed by the expander — keep going
                        _log.LogWarning(ex, "Pre-expand failed for {Stem} def[{Index}]; falling back to empty rows.", stem, di);
                        // A failed fetch is recorded as zero rows under the same key, so the
                        // pipeline still receives an entry for every rowset template.
                        preExpanded[(stem, di)] = Array.Empty<ExpandedInstance>();
                    }
                }
            }
        }

        return _validationPipeline.Run(_ontologyStore, _instanceMapStore, functionRegistry, preExpanded);
    }

    /// <summary>
    /// Validates and throws ValidationException if errors are found.
    /// </summary>
    public void ValidateAndThrowIfInvalid()
    {
        var result = Validate();
        if (result.HasErrors)
        {
            throw new ValidationException(result);
        }
    }

    /// <summary>Async variant of <see cref="ValidateAndThrowIfInvalid"/> — passes the function registry through.</summary>
    public async System.Threading.Tasks.ValueTask ValidateAndThrowIfInvalidAsync(
        Selravo.Atlas.QueryEngine.IFunctionRegistry? functionRegistry = null,
        System.Threading.CancellationToken ct = default)
    {
        var result = await ValidateAsync(functionRegistry, ct);
        if (result.HasErrors)
        {
            throw new ValidationException(result);
        }
    }

    /// <summary>
    /// Rule identifiers the configured <see cref="ValidationPipeline"/> classifies as
    /// compile-blocking. Used by the provider's compile path to detect fatal stage
    /// findings (TBIM-TF-§8) and apply <c>ForceFlush = true</c> for those Worlds.
    /// </summary>
    public IReadOnlyCollection<string> FatalRuleIds => _validationPipeline.FatalRuleIds;

    /// <summary>Clears both stores, resetting to empty.</summary>
    public void Clear()
    {
        _ontologyStore.Clear();
        _instanceMapStore.Clear();
    }
}
