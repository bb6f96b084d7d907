using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

/// <summary>
/// Shared state across all rules in a validation pass — the "blackboard" per
/// RDF Spec §3.27.2. One instance is created per validate call, walked by every
/// rule in phase order, then drained into a Result payload by the handler.
/// </summary>
/// <remarks>
/// <para>
/// Carries:
/// <list type="bullet">
///   <item><see cref="Ontology"/>, <see cref="InstanceMaps"/> — read-only data handles for rules.</item>
///   <item><see cref="FunctionRegistry"/> — which binding-path function names are live (PB-006).</item>
///   <item>Derived indexes (<see cref="PropertyByUri"/>, <see cref="RelationshipByUri"/>, <see cref="IdToType"/>,
///         <see cref="AllExpandedIds"/>, etc.) materialised once from the snapshot.</item>
///   <item><see cref="Violations"/> — the emission sink each rule appends to via <see cref="Report"/>.</item>
///   <item><see cref="IsSubClassOf"/> — memoized transitive-subclass walk over ontology parents graph.</item>
/// </list>
/// </para>
/// <para>
/// <see cref="ExpandedRowsOf"/> is the per-IM-def expansion cache: rules that
/// work on expanded rows need the same list, and recomputing it per emission
/// is what blows up the PB-005/PB-007 phases into multi-second walks. Caching by
/// <c>(fileStem, defIndex)</c> lets every rule share the result.
/// </para>
/// </remarks>
public sealed class ValidationContext
{
    /// <summary>
    /// Suppressed violations are never added here. The list keeps report order across all rules and
    /// phases.
    /// </summary>
    private readonly List<ValidationViolation> _violations = new();
    /// <summary>
    /// A log of where each rule id fired, with the phase that was active at the time. The
    /// suppression checks read only this log, never the violation list. It gets an entry only when
    /// a violation is actually kept.
    /// </summary>
    private readonly Dictionary<string, List<(Scope firedAt, ValidationPhase phase)>> _firedScopesByRuleId =
        new(StringComparer.Ordinal);
    private readonly IUriSuggestionService _suggestions;
    private readonly ISubClassOfWalker _walker;
    private readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> _prerequisites;
    private ValidationPhase _activePhase;
    /// <summary>
    /// Caches both true and false answers for each ordered (child, ancestor) pair, so the walker
    /// runs at most once per pair per context.
    /// </summary>
    private readonly Dictionary<(string child, string ancestor), bool> _subClassOfMemo = new();
    private readonly QueryEngine.IExternalDataStore? _externalDataStore;
    /// <summary>
    /// When a (stem, def index) key is present, its rows replace expansion for that def and the
    /// expander is not called for it.
    /// </summary>
    private readonly IReadOnlyDictionary<(string stem, int defIndex), IReadOnlyList<ExpandedInstance>>? _preExpandedOverrides;

    public ValidationContext(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        IUriSuggestionService suggestions,
        ISubClassOfWalker walker,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> prerequisites,
        QueryEngine.IFunctionRegistry? functionRegistry = null,
        QueryEngine.IExternalDataStore? externalDataStore = null,
        IReadOnlyDictionary<(string stem, int defIndex), IReadOnlyList<ExpandedInstance>>? preExpandedOverrides = null)
    {
        Ontology          = ontology          ?? throw new ArgumentNullException(nameof(ontology));
        InstanceMaps      = instanceMaps      ?? throw new ArgumentNullException(nameof(instanceMaps));
        _suggestions      = suggestions       ?? throw new ArgumentNullException(nameof(suggestions));
        _walker           = walker            ?? throw new ArgumentNullException(nameof(walker));
        _prerequisites    = prerequisites     ?? throw new ArgumentNullException(nameof(prerequisites));
        FunctionRegistry  = functionRegistry;
        _externalDataStore = externalDataStore;
        _preExpandedOverrides = preExpandedOverrides;
    }

    public IOntologyStore Ontology { get; }
    public IInstanceMapStore InstanceMaps { get; }

    /// <summary>
    /// Public accessor for the validation context's candidate-URI service —
    /// used by rules that need to compute did-you-mean suggestions for
    /// <c>Title</c> / <c>BrowsePath</c> lookup failures.
    /// </summary>
    public IUriSuggestionService Suggestions => _suggestions;

    /// <summary>
    /// Set of registered binding-path function names. <c>null</c> when no
    /// registry is wired (e.g. rule unit tests that don't need PB-006).
    /// PB-001 Function-mode validation requires the name to be in this set.
    /// </summary>
    public QueryEngine.IFunctionRegistry? FunctionRegistry { get; }

    /// <summary>
    /// Lazily-constructed introspector over <see cref="_externalDataStore"/>.
    /// Null when no external data store is wired (the rule treats it as
    /// "can't introspect — emit don't-know warning for any binding path").
    /// </summary>
    public BindingPathSchemaIntrospector? SchemaIntrospector =>
        _externalDataStore is null ? null : _schemaIntrospector ??= new(_externalDataStore);

    private BindingPathSchemaIntrospector? _schemaIntrospector;

    // ---- ontology indexes ---------------------------------------------------

    private List<NodeDefinition>? _nodeTypes;
    private List<PropertyDefinition>? _properties;
    private List<RelationshipDefinition>? _relationships;
    private Dictionary<string, PropertyDefinition>? _propertyByUri;
    private Dictionary<string, RelationshipDefinition>? _relationshipByUri;
    private Dictionary<string, NodeDefinition>? _nodeTypeByUri;
    private HashSet<string>? _knownPropertyUris;
    private HashSet<string>? _knownNodeTypeUris;
    private HashSet<string>? _knownRelationshipUris;
    private HashSet<string>? _knownClassUris;

    /// <summary>
    /// Each index is built from the store on first read and then reused for the life of this
    /// context. Later changes to the store are not seen.
    /// </summary>
    public IReadOnlyList<NodeDefinition> NodeTypes => _nodeTypes ??= Ontology.GetNodeTypes().ToList();
    public IReadOnlyList<PropertyDefinition> Properties => _properties ??= Ontology.GetProperties().ToList();
    public IReadOnlyList<RelationshipDefinition> Relationships => _relationships ??= Ontology.GetRelationships().ToList();

    /// <summary>
    /// ToDictionary throws if two properties share a URI. The same applies to the relationship and
    /// node-type maps below.
    /// </summary>
    public IReadOnlyDictionary<string, PropertyDefinition> PropertyByUri => _propertyByUri ??=
        Properties.ToDictionary(p => p.Uri, p => p, StringComparer.Ordinal);

    public IReadOnlyDictionary<string, RelationshipDefinition> RelationshipByUri => _relationshipByUri ??=
        Relationships.ToDictionary(r => r.Uri, r => r, StringComparer.Ordinal);

    /// <summary>Indexed by <see cref="NodeDefinition.Uri"/>.</summary>
    public IReadOnlyDictionary<string, NodeDefinition> NodeTypeByUri => _nodeTypeByUri ??=
        NodeTypes.ToDictionary(n => n.Uri, n => n, StringComparer.Ordinal);

    public IReadOnlySet<string> KnownPropertyUris => _knownPropertyUris ??=
        Properties.Select(p => p.Uri).ToHashSet(StringComparer.Ordinal);

    public IReadOnlySet<string> KnownNodeTypeUris => _knownNodeTypeUris ??=
        NodeTypes.Select(n => n.Uri).ToHashSet(StringComparer.Ordinal);

    public IReadOnlySet<string> KnownRelationshipUris => _knownRelationshipUris ??=
        Relationships.Select(r => r.Uri).ToHashSet(StringComparer.Ordinal);

    /// <summary>Every URI the ontology declares as a Class — both node types and relationships.</summary>
    public IReadOnlySet<string> KnownClassUris => _knownClassUris ??=
        Ontology.GetAllClassUris().ToHashSet(StringComparer.Ordinal);

    // ---- IM indexes + cached expansion -------------------------------------

    private List<string>? _files;
    private Dictionary<string, List<InstanceMapDefinition>>? _defsByFile;
    private bool _expanded;
    private Dictionary<(string stem, int defIndex), List<ExpandedInstance>>? _expandedRowsByDef;
    private HashSet<string>? _allExpandedIds;
    private Dictionary<string, string>? _idToType;
    private List<ExpandedInstance>? _allExpandedInstances;

    /// <summary>Distinct IM file stems.</summary>
    public IReadOnlyList<string> InstanceMapFiles => _files ??= InstanceMaps.GetFiles().ToList();

    /// <summary>Raw (unexpanded) def list per file stem — preserves <c>multi</c> / <c>path_based</c> grouping.</summary>
    public IReadOnlyDictionary<string, List<InstanceMapDefinition>> DefsByFile => _defsByFile ??=
        InstanceMapFiles.ToDictionary(
            stem => stem,
            stem => InstanceMaps.GetInstanceMaps(stem).ToList(),
            StringComparer.Ordinal);

    /// <summary>
    /// Memoized transitive-subclass check. Any rule that needs to ask "is
    /// <paramref name="child"/> a (direct-or-transitive) <c>rdfs:subClassOf</c> of
    /// <paramref name="ancestor"/>?" should call this instead of
    /// <see cref="ISubClassOfWalker.IsSubClassOf"/> directly.
    /// </summary>
    public bool IsSubClassOf(string child, string ancestor)
    {
        var key = (child, ancestor);
        if (_subClassOfMemo.TryGetValue(key, out var cached)) return cached;
        var result = _walker.IsSubClassOf(child, ancestor);
        _subClassOfMemo[key] = result;
        return result;
    }

    private void EnsureExpanded()
    {
        // Expansion runs once for all files. Every expanded-row accessor calls this first, so
        // whichever rule reads first pays the cost.
        if (_expanded) return;
        _expandedRowsByDef = new();
        _allExpandedIds = new HashSet<string>(StringComparer.Ordinal);
        _idToType = new(StringComparer.Ordinal);

        foreach (var stem in InstanceMapFiles)
        {
            var defs = DefsByFile[stem];
            for (var i = 0; i < defs.Count; i++)
            {
                List<ExpandedInstance> rows;
                if (_preExpandedOverrides is not null &&
                    _preExpandedOverrides.TryGetValue((stem, i), out var preExpanded))
                {
                    // Copied into a fresh list so the cache holds its own list rather than the
                    // caller's collection.
                    rows = preExpanded.ToList();
                }
                else
                {
                    // Any exception from the expander is caught, so one bad def cannot stop the
                    // pass. That def's rows are simply empty.
                    try
                    {
                        rows = InstanceMapExpander.Expand(defs[i]).ToList();
                    }
                    catch
                    {
                        // Expander bombed on this def — treat as zero rows so the rest of the
                        // validation pass continues.
                        rows = new List<ExpandedInstance>();
                    }
                }

                // The key is stored even when the row list is empty. ExpandedRowsOf then returns
                // the cached empty list instead of retrying.
                _expandedRowsByDef[(stem, i)] = rows;
                foreach (var row in rows)
                {
                    // Rows with a null or empty id take no part in the id set or the type lookup,
                    // but they stay in the per-def row list.
                    if (string.IsNullOrEmpty(row.Id)) continue;
                    // The type is recorded only the first time an id is seen, so a later duplicate
                    // id never overwrites it. A first row with no type leaves that id out of
                    // IdToType for good, even if a later row has a type.
                    if (_allExpandedIds.Add(row.Id) && !string.IsNullOrEmpty(row.InstanceType))
                        _idToType[row.Id] = row.InstanceType;
                }
            }
        }

        // This flag is set only after every file is walked.
        _expanded = true;
    }

    /// <summary>All expanded row ids across every IM file. Materialised once per context.</summary>
    public IReadOnlySet<string> AllExpandedIds
    {
        get { EnsureExpanded(); return _allExpandedIds!; }
    }

    /// <summary>All expanded rows across every IM file, concatenated. Materialised once per context.</summary>
    public IReadOnlyList<ExpandedInstance> AllExpandedInstances
    {
        get
        {
            EnsureExpanded();
            // Row order follows the insertion order of the cache, which is file order and then def
            // index. The concatenated list is built once.
            return _allExpandedInstances ??= _expandedRowsByDef!.Values.SelectMany(rows => rows).ToList();
        }
    }

    /// <summary>Per-row instance-type lookup (row Id → row InstanceType); the first row with an id wins.</summary>
    public IReadOnlyDictionary<string, string> IdToType
    {
        get { EnsureExpanded(); return _idToType!; }
    }

    /// <summary>
    /// Expanded rows for one (file stem, def-index) tuple. Cached so every
    /// rule shares the same row set. Empty list when expansion bombed (the
    /// cache stores the empty list against the key so subsequent calls don't retry).
    /// </summary>
    public IReadOnlyList<ExpandedInstance> ExpandedRowsOf(string fileStem, int defIndex)
    {
        EnsureExpanded();
        // An unknown stem or an out-of-range index yields an empty array rather than an exception.
        return _expandedRowsByDef!.TryGetValue((fileStem, defIndex), out var list)
            ? list
            : Array.Empty<ExpandedInstance>();
    }

    // ---- prior-rule emissions (for prerequisite suppression) ----------------

    public IReadOnlyList<ValidationViolation> Violations => _violations;

    /// <summary>
    /// Emits a violation at a given scope, honouring the prerequisite graph: if any
    /// configured prerequisite has fired at an ancestor (or equal) scope, the new
    /// violation is suppressed. See RDF Spec §3.27.3 cascade-dedup invariant.
    /// </summary>
    public void Report(Scope scope, ValidationViolation violation)
    {
        // Prerequisites are checked only against fires already logged. If the prerequisite rule
        // reports after this one, in a later phase or later in registration order, it cannot
        // suppress this violation.
        if (_prerequisites.TryGetValue(violation.RuleId, out var prereqs))
        {
            foreach (var prereqId in prereqs)
                if (HasFiredAtPrefix(scope, prereqId)) return;
        }
        // A violation is logged even when an equal one already exists. Equality ignores
        // Occurrences, so the two are indistinguishable by comparison.
        _violations.Add(violation);
        if (!_firedScopesByRuleId.TryGetValue(violation.RuleId, out var list))
            _firedScopesByRuleId[violation.RuleId] = list = new();
        // Records the phase set by the most recent SetActivePhase call. Before the first call it
        // is the enum's default value.
        list.Add((scope, _activePhase));
    }

    /// <summary>
    /// Set by the engine before each rule's <c>Apply</c> call so Report
    /// can tag each fire scope with the phase that triggered it. Internal
    /// visibility — rule bodies don't need to read or write it.
    /// </summary>
    internal void SetActivePhase(ValidationPhase phase) => _activePhase = phase;

    /// <summary>
    /// True when <paramref name="ruleId"/> has already fired at a scope whose
    /// every segment matches the prefix of <paramref name="scope"/>. Reads the
    /// shared cross-rule firing log.
    /// </summary>
    public bool HasFiredAtPrefix(Scope scope, string ruleId)
    {
        // A rule id that never fired, or whose every report was suppressed, has no entry here.
        if (!_firedScopesByRuleId.TryGetValue(ruleId, out var scopes)) return false;
        foreach (var (firedAt, _) in scopes)
            if (firedAt.IsPrefixOf(scope)) return true;
        return false;
    }

    /// <summary>True when any of the supplied rule ids has fired at an ancestor scope.</summary>
    public bool HasAnyFiredAtPrefix(Scope scope, IEnumerable<string> ruleIds)
    {
        foreach (var ruleId in ruleIds)
            if (HasFiredAtPrefix(scope, ruleId)) return true;
        return false;
    }

    /// <summary>
    /// True when any rule fired at scope S' where S' is a prefix of
    /// <paramref name="scope"/> **and** the firing happened during
    /// <paramref name="phase"/>. A later-phase rule whose own emissions would
    /// be same-scope detections of work an earlier phase already captured
    /// (e.g. PB-005 missing-property under a row that PB-002 already flagged
    /// malformed) passes that earlier phase to self-suppress.
    /// </summary>
    /// <remarks>
    /// Counterpart to <see cref="Report"/>'s prerequisite suppression: both
    /// achieve "the cascade is represented once" but via different shapes.
    /// Prerequisites are explicit pairings (A fires → suppress B); this is
    /// implicit (the caller decides which phase's fires make its emission redundant).
    /// </remarks>
    public bool HasFiredFromPhaseAtPrefix(Scope scope, ValidationPhase phase)
    {
        // Scans every logged fire of every rule. The cost grows with the total number of emissions
        // so far.
        foreach (var scopes in _firedScopesByRuleId.Values)
            foreach (var (firedAt, firedPhase) in scopes)
                if (firedPhase == phase && firedAt.IsPrefixOf(scope)) return true;
        return false;
    }

    public bool HasAnyViolations => _violations.Count > 0;
}
