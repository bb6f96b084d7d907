using System.Runtime.CompilerServices;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// In-memory graph of entities grouped into archetypes. Entity edges are stored as forward and
/// reverse CSR arrays, archetype-level edges as a schema CSR, and archetype membership of
/// components as a third CSR. Per-component and per-(archetype, component) type metadata resolve
/// what each stored property means.
/// </summary>
public class World
{
    private const string SubClassOfRelType = "urn:atlas:vocab:subClassOf";
    private static long _nextGeneration;

    private readonly EntityLocation[] _entityIndex;
    private readonly Dictionary<string, Archetype> _archetypesByName = new();
    private readonly List<Archetype> _archetypesById = [];
    private int _nextEntityId;
    public int[] NodeOffsets;           // offset into targets — length = maxEntities + 1
    public int[] EdgeTargets;           // packed target entity IDs — length = maxEdges
    public int[] EdgeTypeIds;           // packed edge type IDs — length = maxEdges
    private int _edgeCount;
    // Reverse CSR: who points to me? For profiles, this is the primary access path.
    public int[] RevNodeOffsets = [];
    public int[] RevEdgeTargets = [];
    public int[] RevEdgeTypeIds = [];
    // Edge entity IDs per edge (side array parallel to EdgeTargets/EdgeTypeIds)
    public int[] EdgeIds = [];                // forward CSR, parallel to EdgeTargets
    public int[] RevEdgeIds = [];             // reverse CSR, parallel to RevEdgeTargets
    // Schema graph: archetype-level connectivity (max caps = number of archetypes)
    public int[] SchemaNodeOffsets = [];
    public int[] SchemaEdgeTargets = [];
    public int[] SchemaEdgeTypeIds = [];
    public int[] SchemaRevNodeOffsets = [];
    public int[] SchemaRevEdgeTargets = [];
    public int[] SchemaRevEdgeTypeIds = [];
    // Archetype-component graph: archetype → components and component → archetypes
    public int[] ArchCompNodeOffsets = [];
    public int[] ArchCompEdgeTargets = [];
    public int[] ArchCompRevNodeOffsets = [];
    public int[] ArchCompRevEdgeTargets = [];
    private int _schemaEdgeCount;
    public ComponentRegistry Components { get; }
    public int SchemaEdgeCount => _schemaEdgeCount;
    // Identity mappings (populated by loader when available)
    private Dictionary<string, CompoundTypeDescriptor> _compoundTypes = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, CompoundTypeDescriptor> CompoundTypes => _compoundTypes;
    public IReadOnlyDictionary<string, int> UriToEntityIndex => _uriToEntityIndex;
    public IReadOnlyDictionary<int, string> EntityIdToUriIndex => _entityIdToUriIndex;
    public int EntityCount => _nextEntityId;
    public int EdgeCount => _edgeCount;
    // Modeled-property type index from Phase B. Separate from UriToEntityIndex and genuine
    // entity IDs, so entity lifecycle and archetype-table mutation leave this index untouched.
    private Dictionary<int, string> _scalarPropertyRangesByComp = new();
    private Dictionary<int, CompoundTypeDescriptor> _compoundPropertyTypesByComp = new();
    // The two dicts above are indexed by components, so two archetypes declaring different XSD
    // ranges for the same reference property treats as the same component overwrite each other.
    private readonly Dictionary<(int Archetype, int Comp), string> _scalarRangeOverrides = new();
    private readonly Dictionary<(int Archetype, int Comp), string> _enumTypeOverrides = new();
    private readonly Dictionary<(int Archetype, int Comp), CompoundPropertyBinding> _compoundBindingOverrides = new();

    /// <summary>
    /// Compound leaf overrides are included in the key list, but HasArchetypeTypeOverrides does not
    /// count them.
    /// </summary>
    public IReadOnlyCollection<(int Archetype, int Comp)> ArchetypeTypeOverrides=>
        _scalarRangeOverrides.Keys.Concat(_enumTypeOverrides.Keys)
            .Concat(_compoundBindingOverrides.Keys.Select(k => (k.Item1, k.Item2)))
            .Concat(_compoundLeafOverrides.Keys.Select(k => (k.Item1, k.Item2)))
            .Distinct().ToArray();

    public bool HasArchetypeTypeOverrides =>
        _scalarRangeOverrides.Count + _enumTypeOverrides.Count + _compoundBindingOverrides.Count > 0;
    private readonly Dictionary<(int Archetype, int Comp), (CompoundPropertyBinding Binding, string FieldPath)> _compoundLeafOverrides = new();

    public void SetArchetypeScalarPropertyRange(int archetypeId, int componentId, string rangeUri) =>
        _scalarRangeOverrides[(archetypeId, componentId)] = rangeUri;

    public void SetArchetypeComponentEnumType(int archetypeId, int componentId, string enumUri) =>
        _enumTypeOverrides[(archetypeId, componentId)] = enumUri;

    public void SetArchetypeCompoundPropertyBinding(int archetypeId, CompoundPropertyBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Keyed by the archetype-local compound component, so this cannot clobber the global binding.
        _compoundBindingOverrides[(archetypeId, binding.CompoundComponentId)] = binding;
        // and a leaf's FIRST declared property must not steal from one already bound.
        foreach (var (fieldPath, leafComp) in binding.LeafPathToCompId)
            if (!_compoundBindingsByLeafComp.TryGetValue(leafComp, out var existing)
             || existing.Binding.CompoundComponentId == binding.CompoundComponentId)
                _compoundLeafOverrides[(archetypeId, leafComp)] = (binding, fieldPath);
    }

    /// <summary>
    /// Per-archetype overrides win. When there is none, the per-component entry is used. The Count
    /// check skips hashing when no overrides exist.
    /// </summary>
    public string? TryGetScalarPropertyRange(Archetype archetype, int componentId) =>
        _scalarRangeOverrides.Count > 0 &&
        _scalarRangeOverrides.TryGetValue((archetype.Id, componentId), out var uri)
            ? uri : TryGetScalarPropertyRange(componentId);

    public string? TryGetComponentEnumType(Archetype archetype, int componentId) =>
        _enumTypeOverrides.Count > 0 &&
        _enumTypeOverrides.TryGetValue((archetype.Id, componentId), out var uri)
            ? uri : TryGetComponentEnumType(componentId);

    public CompoundTypeDescriptor? GetCompoundPropertyType(Archetype archetype, int componentId) =>
        _compoundBindingOverrides.Count > 0 &&
        _compoundBindingOverrides.TryGetValue((archetype.Id, componentId), out var b)
            ? b.Descriptor : GetCompoundPropertyType(componentId);

    public bool TryGetCompoundPropertyBinding(Archetype archetype, int compoundComponentId, out CompoundPropertyBinding binding)
    {
        if (_compoundBindingOverrides.Count > 0 && _compoundBindingOverrides.TryGetValue((archetype.Id, compoundComponentId), out var b)) { binding = b; return true; }
        return TryGetCompoundPropertyBinding(compoundComponentId, out binding);
    }

    public bool TryGetCompoundLeafBinding(Archetype archetype, int leafComponentId,
        out CompoundPropertyBinding binding, out string fieldPath)
    {
        if (_compoundLeafOverrides.Count > 0 && _compoundLeafOverrides.TryGetValue((archetype.Id, leafComponentId), out var b))
        { binding = b.Binding; fieldPath = b.FieldPath; return true; }
        return TryGetCompoundLeafBinding(leafComponentId, out binding, out fieldPath);
    }

    // The CLR element type of a column, which need not match its component registration.
    public Type? GetColumnClrType(Archetype archetype, int componentId) =>
        archetype.GetColumnUntyped(componentId)?.ElementType ?? Components.GetType(componentId);

    // Archetype-correct equivalent of TryGetScalarPropertyRange/typeUri.
    public string? TryGetColumnXsdRange(Archetype archetype, int componentId)
    {
        // A scalar range, whether overridden or global, takes precedence over any compound-leaf
        // resolution.
        if (TryGetScalarPropertyRange(archetype, componentId) is { } scalar) return scalar;
        // A scalar component nested inside a compound carries no range of its own — its XSD type is
        // the leaf field's declared type within the compound.
        if (!TryGetCompoundLeafBinding(archetype, componentId, out var leafBinding, out var fieldPath)) return null;
        if (leafBinding is null || fieldPath is null) return null;
        // Every segment but the last must name a nested compound field. The last segment names the
        // leaf, whose TypeUri counts only when it is non-empty. For example, with a path "a.b.c",
        // the walk goes a → b, then reads the type of c.
        var segments = fieldPath.Split('.');
        var d = leafBinding.Descriptor;
        for (var i = 0; i < segments.Length - 1; i++)
            if (d.Fields.FirstOrDefault(f => f.Name == segments[i])?.NestedCompound is { } n) d = n;
            else return null;
        if (d.Fields.FirstOrDefault(f => f.Name == segments[^1])?.TypeUri is { Length: > 0 } uri) return uri;
        return null;
    }
    // Compound property bindings from Phase C identity registry
    public IReadOnlyDictionary<int, CompoundPropertyBinding> CompoundProperties => _compoundBindingsByCompoundComp;
    private Dictionary<int, CompoundPropertyBinding> _compoundBindingsByCompoundComp = new();
    private Dictionary<int, (CompoundPropertyBinding Binding, string FieldPath)> _compoundBindingsByLeafComp = new();
    // The audit property-name UI's lookup data from Phase B: per classUri, the properties
    // applicable to entities of that class (model + realized, nested included),
    // each with its short Name so an AuditQuery can
    // resolve a displayed term to the component's bit.
    private Dictionary<string, IReadOnlyDictionary<string, PropertyLookupEntry>> _propertyNamesByClass =
        new(StringComparer.Ordinal);
    // Unique per world instance, taken from a process-wide counter at construction.
    public long Generation { get; } = Interlocked.Increment(ref _nextGeneration);
    private readonly Dictionary<string, int> _relTypeToId = new();
    private readonly List<string> _relTypeNames = [];
    // Reverse parent edge → child index for transitive subtype resolution
    // (Phase E). Built once at conversion time alongside RelTypeNames. Not
    // serialized into the snapshot — rebuilt on load by iterating
    // `subPropertyOf` axioms.
    private readonly Dictionary<int, List<int>> _relTypeChildren = new();
    // Inverse-property bidirectional mapping. URI-based (no rev BRICK IDs
    // exist in this world). We support exactly one level per IRL proto §6.4
    // — chains deferred. Lookup direction matters: reads for "brick:hasParent"
    // need the inverse name "ref:isReferencedBy" to consult the right graph
    // side. Sparse — only inverse pairs that have populated data appear here.
    private readonly Dictionary<string, int> _relTypeIdByInverseName = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ArchetypeTypeInfo> _archetypeTypeInfo = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EnumTypeInfo> _enumTypes = new(StringComparer.Ordinal);
    private readonly Dictionary<int, string> _enumTypeByComp = new();
    // Reverse lookup: entity IRI → entity ID (Phase E reference resolution).
    // Populated by the loader for TemporalReference / temporal Reference edges.
    // Empty when no references are loaded.
    private Dictionary<string, int> _uriToEntityIndex = new(StringComparer.Ordinal);
    // Cached reverse (entity ID → IRI) derived from _uriToEntityIndex.
    // Rebuilt when SetUriToEntityIndex is called; lets ProjectEntity walk
    // the temporal-edge store without a per-edge O(N) linear scan.
    private Dictionary<int, string> _entityIdToUriIndex = new();
    public int NodeInstanceCount { get; private set; }
    public int InstancePropertyCount { get; private set; }
    public IReadOnlyDictionary<string, Archetype> Archetypes => _archetypesByName;
    public TemporalEdgeStore TemporalEdges { get; } = new();
    public IReadOnlyList<string> RelTypeNames => _relTypeNames;

    public World(ComponentRegistry components, int maxEntities, int maxEdges = 1024)
    {
        Components = components;
        _entityIndex = new EntityLocation[maxEntities];
        NodeOffsets = new int[maxEntities + 1];
        EdgeTargets = new int[maxEdges];
        EdgeTypeIds = new int[maxEdges];
        EdgeIds = new int[maxEdges];
        EdgeIndex = new CsrEdgeIndex();
    }

    // Preserved Phase 2.13 sparse side-table (ADR-5 §6.1), promoted from a stopgap to the sole
    // store for non-integer edge-attribute VALUES (ADR-6 §1).
    public CsrEdgeIndex EdgeIndex { get; private set; }

    // Extracted property dependency index (promoted from test scope, Phase 1.6).
    private PropertyDependencyIndex? _propertyDependencyIndex;

    // Reference-function routing index (Phase 1.8). Available when the function
    // registry is loaded. Supports O(1) inbound exclusion,
    // opportunistic group resolution, and function-level routing.
    private ReferenceRouting? _referenceRouting;

    // Relational field provenance (Phase 4 / Vocabulary Repair sequence, slice 4.7b).
    // The other-direction index to the forward `urn:atlas:vocab:contributesTo` edges —
    // class/function provenance and the five-way function mode. Always present (possibly
    // empty); an empty provenance graph leaves evaluation null-pass-through (invariant 2).
    private FieldProvenanceIndex _fieldProvenance = new(
        new Dictionary<(string, string), IReadOnlyList<FieldProvenanceEdge>>(),
        new Dictionary<string, FunctionMode>(),
        new Dictionary<(string, string), ParameterMode>(),
        null);

    public Archetype DefineArchetype(string name, params (string ComponentName, Type ComponentType)[] components)
        => DefineArchetype(name, 1024, components);

    public Archetype DefineArchetype(string name, int initialCapacity, params (string ComponentName, Type ComponentType)[] components)
    {
        // Component IDs are taken in declaration order and include void tags, so tags are part of
        // the archetype's identity even though they have no column.
        var ids = components.Select(c => Components.GetId(c.ComponentName)).ToArray();
        var archetype = new Archetype(_archetypesById.Count, name, ids);
        foreach (var comp in components)
        {
            if (comp.ComponentType == typeof(void)) continue; // tag — no data column
            var componentId = Components.GetId(comp.ComponentName);
            // DefineColumn is generic, so reflection binds it to each component's runtime CLR
            // type.
            var defineMethod = typeof(Archetype).GetMethod(nameof(Archetype.DefineColumn))!
                .MakeGenericMethod(comp.ComponentType);
            defineMethod.Invoke(archetype, [componentId, initialCapacity]);
        }

        // Re-defining a name replaces the by-name entry, but the earlier archetype stays in the
        // by-ID list under its old ID.
        _archetypesByName[name] = archetype;
        _archetypesById.Add(archetype);
        return archetype;
    }

    public Archetype GetArchetype(string name) => _archetypesByName[name];
    public bool HasArchetype(string name) => _archetypesByName.ContainsKey(name);

    /// <summary>
    /// Entity IDs are dense and never reused; the entity index cannot grow past its constructor
    /// size.
    /// </summary>
    public int CreateEntity(Archetype archetype)
    {
        // Fails before any row is added, so an exhausted budget leaves both the archetype and the
        // ID counter unchanged.
        if (_nextEntityId >= _entityIndex.Length)
            throw new InvalidOperationException(
                $"World entity budget exhausted: cannot create entity {_nextEntityId} for archetype " +
                $"'{archetype.Name}' — the world was sized for {_entityIndex.Length} entities. The budget " +
                "is computed at compile time from the instance and strategy-interval counts; something has exceeded it.");

        var entityId = _nextEntityId++;
        var row = archetype.AddEntity();
        _entityIndex[entityId] = new EntityLocation { ArchetypeId = archetype.Id, Row = row };
        return entityId;
    }

    public (Archetype Archetype, int Row) GetEntity(int entityId)
    {
        // There is no bounds check: an ID never created reads a default location, which is
        // archetype 0, row 0.
        var loc = _entityIndex[entityId];
        return (_archetypesById[loc.ArchetypeId], loc.Row);
    }

    public EntityLocation GetLocation(int entityId) => _entityIndex[entityId];

    /// <summary>The live entity-location index over all created entities, read-only —
    /// per-entity reads go through GetLocation/GetArchetypeId.</summary>
    public ReadOnlySpan<EntityLocation> EntityLocations => _entityIndex.AsSpan(0, _nextEntityId);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetArchetypeId(int entityId) => _entityIndex[entityId].ArchetypeId;

    public Archetype GetArchetypeById(int id) => _archetypesById[id];

    public Archetype GetEntityArchetype(int entityId) => _archetypesById[_entityIndex[entityId].ArchetypeId];

    /// <summary>
    /// Resolves a user-facing class label (the short segment an auditor sees) to its
    /// archetype. Archetypes are keyed by full class URI, so a by-name query can't use the
    /// raw label — this resolves it (e.g. <c>"CPU"</c> → the CPU archetype), falling back to a
    /// direct by-name lookup. Returns null if no archetype matches. Used by AuditQuery to seed
    /// and to expand a label into its whole subclass subtree.
    /// </summary>
    public Archetype? FindArchetypeByLabel(string label)
    {
        // An exact full-name match wins. Otherwise the first archetype whose last ':' segment
        // equals the label is returned, which depends on dictionary order when several share that
        // segment.
        if (_archetypesByName.TryGetValue(label, out var direct)) return direct;
        foreach (var (uri, a) in _archetypesByName)
            if (uri.Split(':').Last() == label) return a;
        return null;
    }

    /// <summary>
    /// The archetype and its transitive subclasses, following the
    /// <c>urn:atlas:vocab:subClassOf</c> schema edges; when that relation is not registered,
    /// any schema edge is followed (see <see cref="GetArchetypeSubtree"/>).
    /// </summary>
    public List<Archetype> GetSubclassSubtree(int archetypeId) =>
        GetArchetypeSubtree(archetypeId, HasRelType(SubClassOfRelType) ? GetRelTypeId(SubClassOfRelType) : null);

    // The archetype plus its transitive incoming-edge neighbors over the schema graph — for the
    // default subClassOf, the class and its subclasses, transitively. `edgeTypeId` restricts to one schema edge type;
    // null follows any.
    public List<Archetype> GetArchetypeSubtree(int archetypeId, int? edgeTypeId = null)
    {
        var result = new List<Archetype> { GetArchetypeById(archetypeId) };
        var visited = new HashSet<int> { archetypeId };
        var queue = new Queue<int>();
        queue.Enqueue(archetypeId);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var targets = GetSchemaIncomingNeighbors(current);
            var types = GetSchemaIncomingEdgeTypes(current);
            for (var i = 0; i < targets.Length; i++)
            {
                // The type span parallels the neighbour span, so index i matches in both.
                if (edgeTypeId != null && types[i] != edgeTypeId.Value) continue;
                var target = targets[i];
                if (!visited.Add(target)) continue;
                result.Add(GetArchetypeById(target));
                queue.Enqueue(target);
            }
        }

        return result;
    }

    /// <summary>
    /// Relation type IDs are dense and assigned in order of first registration, so they index
    /// _relTypeNames directly.
    /// </summary>
    public int GetOrRegisterRelType(string name)
    {
        if (_relTypeToId.TryGetValue(name, out var id))
            return id;

        id = _relTypeNames.Count;
        _relTypeToId[name] = id;
        _relTypeNames.Add(name);
        return id;
    }

    public int GetRelTypeId(string name) => _relTypeToId[name];
    public bool HasRelType(string name) => _relTypeToId.ContainsKey(name);
    public string GetRelTypeName(int id) => _relTypeNames[id];

    /// <summary>
    /// Registers <paramref name="childId"/> as a direct subtype of <paramref name="parentId"/>.
    /// Idempotent — duplicate registrations no-op, and a self-registration is ignored. Called by
    /// the ingestion pipeline for every <c>rdfs:subPropertyOf</c> axiom encountered.
    /// </summary>
    public void RegisterRelTypeParent(int childId, int parentId)
    {
        // Self-loops are dropped so the descendant walk cannot list a type as its own child.
        // Longer cycles are handled by the visited set there.
        if (childId == parentId) return;
        if (!_relTypeChildren.TryGetValue(parentId, out var children))
        {
            children = [];
            _relTypeChildren[parentId] = children;
        }
        if (!children.Contains(childId)) children.Add(childId);
    }

    public void RegisterArchetypeTypeInfo(ArchetypeTypeInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        _archetypeTypeInfo[info.TypeUri] = info;
    }

    /// <summary>
    /// Keyed by the TypeUri given at registration, so archetypeName must be the full type URI; no
    /// label fallback is done here.
    /// </summary>
    public bool TryGetArchetypeTypeInfo(string archetypeName, out ArchetypeTypeInfo? info) =>
        _archetypeTypeInfo.TryGetValue(archetypeName, out info);

    public void RegisterEnumType(EnumTypeInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        _enumTypes[info.Uri] = info;
    }

    /// <summary>
    /// Same resolution as FindArchetypeByLabel: an exact URI match first, then the first
    /// last-segment match.
    /// </summary>
    public EnumTypeInfo? FindEnumTypeByLabel(string label)
    {
        if (_enumTypes.TryGetValue(label, out var direct)) return direct;
        foreach (var (uri, info) in _enumTypes)
            if (uri.Split(':').Last() == label) return info;
        return null;
    }

    public void SetComponentEnumType(int componentId, string enumUri) =>
        _enumTypeByComp[componentId] = enumUri;

    public string? TryGetComponentEnumType(int componentId) =>
        _enumTypeByComp.TryGetValue(componentId, out var uri) ? uri : null;

    /// <summary>
    /// Returns all relType IDs whose parent chain reaches <paramref name="rootId"/>, including the
    /// root itself. Breadth-first walk of <c>rdfs:subPropertyOf</c> edges. Used by query/view
    /// layers to widen
    /// single-relType matches into full-subtree matches without per-edge predicate checks.
    /// </summary>
    public List<int> GetRelTypeDescendants(int rootId)
    {
        var result = new List<int> { rootId };
        var visited = new HashSet<int> { rootId };
        var queue = new Queue<int>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!_relTypeChildren.TryGetValue(current, out var children)) continue;
            foreach (var child in children)
            {
                if (!visited.Add(child)) continue;
                result.Add(child);
                queue.Enqueue(child);
            }
        }
        return result;
    }

    /// <summary>
    /// Records the inverse-property name for a relType so reads of the inverse name
    /// can be resolved to this relType with a reversed direction flag. At most one
    /// inverse name per relType in this implementation (IRL proto §6.4 single-level support).
    /// First registration wins — later registrations of the same inverse name are ignored.
    /// </summary>
    public void RegisterRelTypeInverseName(int relTypeId, string inverseName)
    {
        // Null or empty names are ignored, and an existing entry is never replaced, so the first
        // relation registered under an inverse name keeps it.
        if (string.IsNullOrEmpty(inverseName)) return;
        if (_relTypeIdByInverseName.ContainsKey(inverseName)) return;
        _relTypeIdByInverseName[inverseName] = relTypeId;
    }

    /// <summary>
    /// Resolves an inverse-property name to its relType ID. Returns false when the
    /// name was not registered as an inverse of any known relType — the read API
    /// uses this to give a clear "unknown relation" error or fall through to plain
    /// forward-name lookup as the caller chooses.
    /// </summary>
    public bool TryGetRelTypeIdByInverseName(string inverseName, out int relTypeId) =>
        _relTypeIdByInverseName.TryGetValue(inverseName, out relTypeId);

    public void BuildTopology(ReadOnlySpan<int> sources, ReadOnlySpan<int> targets, ReadOnlySpan<int> typeIds)
        => BuildTopology(sources, targets, typeIds, ReadOnlySpan<int>.Empty);

    public void BuildTopology(
        ReadOnlySpan<int> sources,
        ReadOnlySpan<int> targets,
        ReadOnlySpan<int> typeIds,
        ReadOnlySpan<int> edgeEntityIds)
    {
        var edgeCount = sources.Length;
        // Only the packed edge arrays grow; NodeOffsets keeps its constructor length, so every
        // source ID must be below _nextEntityId and the entity budget fixes the node range.
        if (EdgeTargets.Length < edgeCount)
        {
            EdgeTargets = new int[edgeCount];
            EdgeTypeIds = new int[edgeCount];
            EdgeIds = new int[edgeCount];
        }

        // Count degree per source entity
        var degree = new int[_nextEntityId];
        for (var i = 0; i < edgeCount; i++)
            degree[sources[i]]++;

        // Prefix sum → fill endpoint
        NodeOffsets[0] = 0;
        for (var i = 0; i < _nextEntityId; i++)
            NodeOffsets[i + 1] = NodeOffsets[i] + degree[i];
        // Entities created after the build get no edges: their offsets are filled with the total,
        // so every slot past _nextEntityId reads as a zero-degree node. For example, with 3
        // entities, 5 edges and maxEntities 6, NodeOffsets ends as [.., 5, 5, 5, 5].
        var loadedEdgeCount = NodeOffsets[_nextEntityId];
        for (var i = _nextEntityId + 1; i < NodeOffsets.Length; i++)
            NodeOffsets[i] = loadedEdgeCount;

        // Fill packed arrays
        var writePos = new int[_nextEntityId];
        Array.Copy(NodeOffsets, writePos, _nextEntityId);

        // Edge IDs are recorded only when one is given for every edge; a shorter or longer span is
        // treated as none, and EdgeIds keeps whatever it held before.
        var hasEdgeEntityIds = edgeEntityIds.Length == edgeCount;
        for (var i = 0; i < edgeCount; i++)
        {
            var src = sources[i];
            var pos = writePos[src]++;
            EdgeTargets[pos] = targets[i];
            EdgeTypeIds[pos] = typeIds[i];
            if (hasEdgeEntityIds) EdgeIds[pos] = edgeEntityIds[i];
        }

        _edgeCount = edgeCount;

        // Bridge: populate the shared sparse index so v3.11 consumers
        // can read edge IDs through the same path as post-freeze overflow.
        if (hasEdgeEntityIds)
        {
            // A separate copy goes to EdgeIndex, so later growth or reuse of EdgeIds does not
            // change what the index holds.
            var bridge = new int[edgeCount];
            EdgeIds.AsSpan(0, edgeCount).CopyTo(bridge);
            EdgeIndex.SetForward(edgeCount, bridge);
        }
    }

    public void BuildReverseTopology(ReadOnlySpan<int> sources, ReadOnlySpan<int> targets, ReadOnlySpan<int> typeIds)
        => BuildReverseTopology(sources, targets, typeIds, ReadOnlySpan<int>.Empty);

    public void BuildReverseTopology(
        ReadOnlySpan<int> sources,
        ReadOnlySpan<int> targets,
        ReadOnlySpan<int> typeIds,
        ReadOnlySpan<int> edgeEntityIds)
    {
        var edgeCount = sources.Length;
        var hasEdgeEntityIds = edgeEntityIds.Length == edgeCount;

        // Sized to match NodeOffsets, so reverse lookups cover the same entity-ID range as forward
        // ones. Unlike BuildTopology, the reverse arrays are reallocated on every call.
        RevNodeOffsets = new int[NodeOffsets.Length];
        RevEdgeTargets = new int[edgeCount];
        RevEdgeTypeIds = new int[edgeCount];
        // An empty RevEdgeIds is the signal GetIncomingEdgeIds uses to report no edge IDs.
        RevEdgeIds = hasEdgeEntityIds ? new int[edgeCount] : [];

        var revDegree = new int[_nextEntityId];
        for (var i = 0; i < edgeCount; i++)
            revDegree[targets[i]]++;

        RevNodeOffsets[0] = 0;
        for (var i = 0; i < _nextEntityId; i++)
            RevNodeOffsets[i + 1] = RevNodeOffsets[i] + revDegree[i];
        var loadedEdgeCount = RevNodeOffsets[_nextEntityId];
        for (var i = _nextEntityId + 1; i < RevNodeOffsets.Length; i++)
            RevNodeOffsets[i] = loadedEdgeCount;

        var revWritePos = new int[_nextEntityId];
        Array.Copy(RevNodeOffsets, revWritePos, _nextEntityId);

        for (var i = 0; i < edgeCount; i++)
        {
            var tgt = targets[i];
            var pos = revWritePos[tgt]++;
            RevEdgeTargets[pos] = sources[i];
            RevEdgeTypeIds[pos] = typeIds[i];
            if (hasEdgeEntityIds) RevEdgeIds[pos] = edgeEntityIds[i];
        }
    }

    /// <summary>
    /// Builds static schema-graph CSR arrays from archetype-level edge data.
    /// Called once during entity loading to pre-compute the schema topology as packed arrays.
    /// </summary>
    public void BuildSchemaTopology(ReadOnlySpan<int> sources, ReadOnlySpan<int> targets, ReadOnlySpan<int> typeIds)
    {
        // Schema sources and targets are archetype IDs. Archetypes defined after this call fall
        // outside the offsets, and the schema accessors do no range check.
        var archetypeCount = _archetypesById.Count;
        var edgeCount = sources.Length;

        // Pass 1: count per-archetype outgoing schema edges
        var degree = new int[archetypeCount];
        for (var i = 0; i < edgeCount; i++)
            degree[sources[i]]++;

        // Prefix sum
        SchemaNodeOffsets = new int[archetypeCount + 1];
        SchemaEdgeTargets = new int[edgeCount];
        SchemaEdgeTypeIds = new int[edgeCount];
        for (var i = 0; i < archetypeCount; i++)
            SchemaNodeOffsets[i + 1] = SchemaNodeOffsets[i] + degree[i];

        // Pass 2: fill forward CSR
        var writePos = new int[archetypeCount];
        Array.Copy(SchemaNodeOffsets, writePos, archetypeCount);
        for (var i = 0; i < edgeCount; i++)
        {
            var p = sources[i];
            var pos = writePos[p]++;
            SchemaEdgeTargets[pos] = targets[i];
            SchemaEdgeTypeIds[pos] = typeIds[i];
        }

        // Pass 3: reverse CSR — count incoming
        SchemaRevNodeOffsets = new int[archetypeCount + 1];
        SchemaRevEdgeTargets = new int[edgeCount];
        SchemaRevEdgeTypeIds = new int[edgeCount];
        // The degree buffer is reused for incoming counts, so it has to be cleared after the
        // forward pass.
        Array.Clear(degree, 0, archetypeCount);
        for (var i = 0; i < edgeCount; i++)
            degree[targets[i]]++;

        SchemaRevNodeOffsets[0] = 0;
        for (var i = 0; i < archetypeCount; i++)
            SchemaRevNodeOffsets[i + 1] = SchemaRevNodeOffsets[i] + degree[i];

        // Fill reverse CSR
        Array.Copy(SchemaRevNodeOffsets, writePos, archetypeCount);
        for (var i = 0; i < edgeCount; i++)
        {
            var t = targets[i];
            var pos = writePos[t]++;
            SchemaRevEdgeTargets[pos] = sources[i];
            SchemaRevEdgeTypeIds[pos] = typeIds[i];
        }

        _schemaEdgeCount = edgeCount;
    }

    /// <summary>
    /// Builds archetype-centric component-component CSR from each archetype's declared components.
    /// Forward: archetype → its componentIds. Reverse: component → archetype ids that contain it.
    /// </summary>
    public void BuildArchetypeComponentTopology()
    {
        // Component IDs index the reverse offsets directly, so every declared component ID must be
        // below Components.Count.
        var archetypeCount = _archetypesById.Count;
        var componentCount = Components.Count;

        // Count total component edges
        var totalCompEdges = _archetypesById.Sum(a => a.ComponentIds.Length);

        ArchCompNodeOffsets = new int[archetypeCount + 1];
        ArchCompEdgeTargets = new int[totalCompEdges];

        // Forward CSR: archetype → componentIds
        ArchCompNodeOffsets[0] = 0;
        for (var i = 0; i < archetypeCount; i++)
            ArchCompNodeOffsets[i + 1] = ArchCompNodeOffsets[i] + _archetypesById[i].ComponentIds.Length;

        for (var i = 0; i < archetypeCount; i++)
        {
            var pos = ArchCompNodeOffsets[i];
            foreach (var compId in _archetypesById[i].ComponentIds)
                ArchCompEdgeTargets[pos++] = compId;
        }

        // Reverse CSR: component → archetype ids
        ArchCompRevNodeOffsets = new int[componentCount + 1];
        ArchCompRevEdgeTargets = new int[totalCompEdges];

        var revDegree = new int[componentCount];
        for (var i = 0; i < archetypeCount; i++)
            foreach (var compId in _archetypesById[i].ComponentIds)
                revDegree[compId]++;

        ArchCompRevNodeOffsets[0] = 0;
        for (var i = 0; i < componentCount; i++)
            ArchCompRevNodeOffsets[i + 1] = ArchCompRevNodeOffsets[i] + revDegree[i];

        var revWritePos = new int[componentCount];
        Array.Copy(ArchCompRevNodeOffsets, revWritePos, componentCount);

        // Archetypes are walked in ID order, so each component's archetype list comes out sorted
        // ascending.
        for (var i = 0; i < archetypeCount; i++)
            foreach (var compId in _archetypesById[i].ComponentIds)
                ArchCompRevEdgeTargets[revWritePos[compId]++] = i;
    }

    /// <summary>
    /// Persist entity and property counts from the data-level edge population phase.
    /// Called by the loader after edges are added; used during serialization.
    /// </summary>
    public void SetInstanceCounts(int nodeInstanceCount, int instancePropertyCount)
    {
        NodeInstanceCount = nodeInstanceCount;
        InstancePropertyCount = instancePropertyCount;
    }

    public void SetUriToEntityIndex(Dictionary<string, int> index)
    {
        // The caller's dictionary is stored as is, not copied, so later changes to it show in
        // UriToEntityIndex but not in the cached reverse map.
        _uriToEntityIndex = index;
        // Derive and cache the reverse (entity ID → URI) map for per-edge lookups
        // from the temporal store / ProjectEntity path.
        var reverse = new Dictionary<int, string>(index.Count);
        // If two URIs map to one ID, the one seen last in enumeration wins in the reverse map.
        foreach (var (uri, id) in index) reverse[id] = uri;
        _entityIdToUriIndex = reverse;
    }

    /// <summary>O(1) entity-id → IRI lookup via the cached reverse index. Returns false
    /// when no index is loaded or the entity has no associated IRI.</summary>
    public bool TryGetUri(int entityId, out string uri) =>
        _entityIdToUriIndex.TryGetValue(entityId, out uri!);

    public void SetCompoundTypes(IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes) =>
        _compoundTypes = new Dictionary<string, CompoundTypeDescriptor>(compoundTypes, StringComparer.Ordinal);

    public void SetCompoundPropertyType(int componentId, CompoundTypeDescriptor descriptor) =>
        _compoundPropertyTypesByComp[componentId] = descriptor;

    public bool TryGetCompoundType(string uri, out CompoundTypeDescriptor? descriptor)
    {
        if (_compoundTypes.TryGetValue(uri, out var d)) { descriptor = d; return true; }
        descriptor = null;
        return false;
    }

    public bool IsCompoundPropertyUri(int componentId) => _compoundPropertyTypesByComp.ContainsKey(componentId);

    public void SetScalarPropertyRange(int componentId, string rangeUri) =>
        _scalarPropertyRangesByComp[componentId] = rangeUri;

    public string? TryGetScalarPropertyRange(int componentId) =>
        _scalarPropertyRangesByComp.TryGetValue(componentId, out var uri) ? uri : null;

    public CompoundTypeDescriptor? GetCompoundPropertyType(int componentId) =>
        _compoundPropertyTypesByComp.TryGetValue(componentId, out var d) ? d : null;

    public void SetPropertyNameTables(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, PropertyLookupEntry>> tables) =>
        _propertyNamesByClass = new Dictionary<string, IReadOnlyDictionary<string, PropertyLookupEntry>>(
            tables, StringComparer.Ordinal);

    public IReadOnlyDictionary<string, PropertyLookupEntry>? GetPropertyNameTable(string classLabelOrUri)
    {
        if (_propertyNamesByClass.TryGetValue(classLabelOrUri, out var direct)) return direct;
        // Same fallback as the archetype lookup: an exact key first, then the first match on the
        // last ':' segment.
        foreach (var (uri, t) in _propertyNamesByClass)
            if (uri.Split(':').Last() == classLabelOrUri) return t;
        return null;
    }

    public void SetCompoundPropertyBinding(CompoundPropertyBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // This also sets the compound's type entry, so IsCompoundPropertyUri turns true for it.
        // Leaf entries overwrite any earlier binding of the same leaf component.
        _compoundBindingsByCompoundComp[binding.CompoundComponentId] = binding;
        _compoundPropertyTypesByComp[binding.CompoundComponentId] = binding.Descriptor;
        // Leaf registry: walk binding.LeafPathToCompId and record both directions so
        // reads (leaf-comp → value + declared field name) and writes (updated carry)
        // can resolve cross-archetype identity without re-walking the descriptor tree.
        foreach (var (fieldPath, leafComp) in binding.LeafPathToCompId)
            _compoundBindingsByLeafComp[leafComp] = (binding, fieldPath);
    }

    /// <summary>
    /// Clears <see cref="CompoundPropertyBinding.IsStaticStored"/> on the global and every
    /// per-archetype override of the compound and its leaves — for a compound whose leaves
    /// turned out to be on, or routed on, non-static properties, which no instance holds a
    /// stored value for. Rebinds rather than mutating: bindings are shared instances.
    /// </summary>
    public void MarkCompoundAsNonStaticStored(int compoundComponentId)
    {
        // Returns early when there is no global binding, so in that case per-archetype overrides
        // stay unchanged.
        if (!_compoundBindingsByCompoundComp.TryGetValue(compoundComponentId, out var existing)) return;
        if (!existing.IsStaticStored) return;
        var updated = new CompoundPropertyBinding(existing.CompoundComponentId, existing.Descriptor,
            existing.LeafPathToCompId, isStaticStored: false);
        _compoundBindingsByCompoundComp[compoundComponentId] = updated;
        foreach (var (_, leafComp) in existing.LeafPathToCompId)
            if (_compoundBindingsByLeafComp.TryGetValue(leafComp, out var leafEntry)
                && leafEntry.Binding.CompoundComponentId == compoundComponentId)
                _compoundBindingsByLeafComp[leafComp] = (updated, leafEntry.FieldPath);
        foreach (var key in _compoundBindingOverrides.Keys.Where(k => k.Comp == compoundComponentId).ToList())
        {
            var archBinding = _compoundBindingOverrides[key];
            if (!archBinding.IsStaticStored) continue;
            var updatedArch = new CompoundPropertyBinding(archBinding.CompoundComponentId, archBinding.Descriptor,
                archBinding.LeafPathToCompId, isStaticStored: false);
            _compoundBindingOverrides[key] = updatedArch;
            // Leaf overrides are matched by reference to the old archetype binding, so they must
            // be rebound in the same pass before that reference is lost.
            foreach (var leafKey in _compoundLeafOverrides.Keys
                .Where(k => k.Item1 == key.Item1 && ReferenceEquals(_compoundLeafOverrides[k].Binding, archBinding)).ToList())
                _compoundLeafOverrides[leafKey] = (updatedArch, _compoundLeafOverrides[leafKey].FieldPath);
        }
    }

    // ---------------- relational field provenance (Phase 4 / Vocab Repair 4.7b) ----------------

    /// <summary>
    /// The relational field-provenance index — the other-direction query conveniences over the
    /// forward <c>urn:atlas:vocab:contributesTo</c> edges (slice 4.7). Always non-null; the index
    /// is empty (every lookup a miss) when the provenance graph holds no class or function
    /// provenance — the not-yet-annotated null-pass-through rule (invariant 2).
    /// </summary>
    public bool TryGetFieldProvenance(out FieldProvenanceIndex? index)
    {
        // This always succeeds; an empty index means every lookup misses.
        index = _fieldProvenance;
        return true;
    }

    /// <summary>Installs the canonical field-provenance index (slice 4.7b installation). Replaces
    /// any prior index — a full-state install, deletion propagates.</summary>
    public void SetFieldProvenance(FieldProvenanceIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        _fieldProvenance = index;
    }

    public bool TryGetPropertyDependencyIndex(out PropertyDependencyIndex? index)
    {
        index = _propertyDependencyIndex;
        return index is not null;
    }

    /// <summary>Installs the canonical property-dependency index (slice 4.8b installation).
    /// Replaces any prior index — a full-state install, deletion propagates.</summary>
    public void SetPropertyDependencyIndex(PropertyDependencyIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        _propertyDependencyIndex = index;
    }

    /// <summary>Extended version (Phase 1.8) — Returns full reference routing index.
    /// Available when the function registry was loaded; enables O(1) inbound exclusion,
    /// opportunistic group resolution, and function-level routing.</summary>
    public bool TryGetReferenceRouting(out ReferenceRouting? routing)
    {
        routing = _referenceRouting;
        return routing is not null;
    }

    /// <summary>Installs the canonical reference routing (slice 4.10b installation).
    /// Replaces any prior index — a full-state install, deletion propagates.</summary>
    public void SetReferenceRouting(ReferenceRouting routing)
    {
        ArgumentNullException.ThrowIfNull(routing);
        _referenceRouting = routing;
    }

    public bool TryGetCompoundPropertyBinding(
        int compoundComponentId,
        out CompoundPropertyBinding? binding)
    {
        if (_compoundBindingsByCompoundComp.TryGetValue(compoundComponentId, out var b))
        {
            binding = b;
            return true;
        }
        binding = null;
        return false;
    }

    // Composite prefab identity registry (Topology Equivalence Annotation §4.4).
    // Lets the materializer walk a composite component's per-member descriptor
    // tree (Polygon.centroid → Point.latitude) and the reverse (Point.latitude
    // → Polygon.centroid).
    public IReadOnlyDictionary<int, CompositeEntityBinding> CompositeEntities => _compositeEntityBindings;

    private Dictionary<int, CompositeEntityBinding> _compositeEntityBindings = new();
    /// <summary>
    /// Each member component maps to a single parent; a later binding that uses the same member
    /// replaces the earlier parent.
    /// </summary>
    private Dictionary<int, (int CompositeComponentId, string FieldName)> _compositeMemberParent = new();

    public void SetCompositeEntityBinding(CompositeEntityBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        _compositeEntityBindings[binding.CompositeComponentId] = binding;
        foreach (var (fieldName, memberComp) in binding.MemberToComponentId)
            _compositeMemberParent[memberComp] = (binding.CompositeComponentId, fieldName);
    }

    /// <summary>
    /// Reverse lookup: given a composite member component ComponentId, returns
    /// the composite component and the field name within the composite descriptor.
    /// The auditor's read path uses this to walk dependents.
    /// </summary>
    public bool TryGetCompositeMemberParent(int memberComponentId,
        out int parentComponentId, out string fieldName)
    {
        if (_compositeMemberParent.TryGetValue(memberComponentId, out var p))
        {
            parentComponentId = p.CompositeComponentId;
            fieldName = p.FieldName;
            return true;
        }
        parentComponentId = -1;
        fieldName = string.Empty;
        return false;
    }

    public bool IsSourcedPerField(int entityId, int componentId)
    {
        if (!TryGetCompositeEntityBinding(componentId, out _)) return false;
        // The strategy relation name is built from the component's name; if it was never
        // registered, the component is not sourced per field.
        var rel = $"urn:atlas:vocab:hasStrategy:{Components.GetName(componentId)}";
        if (!HasRelType(rel)) return false;
        // Only the edge active at the current UTC time counts.
        var e = TemporalEdges.GetActive(entityId, GetRelTypeId(rel), DateTime.UtcNow.Ticks);
        return e is not null && GetEntity(e.Value.TargetId).Item1.Name == "urn:atlas:vocab:CompositeStrategyNode";
    }

    public bool TryGetCompositeEntityBinding(int compositeComponentId, out CompositeEntityBinding? binding)
    {
        if (_compositeEntityBindings.TryGetValue(compositeComponentId, out var b))
        {
            binding = b;
            return true;
        }
        binding = null;
        return false;
    }

    /// <summary>
    /// Reverse lookup: given a leaf component ID, returns its compound + field path.
    /// Used by the read API to render declared field names and by unified join /
    /// prefix matching.
    /// </summary>
    public bool TryGetCompoundLeafBinding(
        int leafComponentId,
        out CompoundPropertyBinding? binding,
        out string? fieldPath)
    {
        if (_compoundBindingsByLeafComp.TryGetValue(leafComponentId, out var entry))
        {
            binding = entry.Binding;
            fieldPath = entry.FieldPath;
            return true;
        }
        binding = null;
        fieldPath = null;
        return false;
    }

    /// <summary>Resolves a compound descriptor path (e.g., ["hasPart", "hasZone1"]) to the
    /// corresponding leaf ComponentId. Used by the carry observer to map an SQL UPDATE's
    /// arbitrary property path back to the right ColumnEntry to dirty.</summary>
    public bool TryGetCompoundLeafComponent(
        int compoundComponentId,
        IReadOnlyList<string> fieldPath,
        out int leafComponentId)
    {
        leafComponentId = 0;
        if (!_compoundBindingsByCompoundComp.TryGetValue(compoundComponentId, out var binding))
            return false;
        // Path segments are joined with '.', matching how keys in LeafPathToCompId are written.
        var key = string.Join(".", fieldPath);
        if (binding.LeafPathToCompId.TryGetValue(key, out var leafComp))
        {
            leafComponentId = leafComp;
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetNeighbors(int entityId)
    {
        // IDs outside the offset range, and IDs that have no edges, give an empty span rather than
        // throwing.
        if (entityId < 0 || entityId + 1 >= NodeOffsets.Length) return ReadOnlySpan<int>.Empty;
        var start = NodeOffsets[entityId];
        var end = NodeOffsets[entityId + 1];
        if (end <= start) return ReadOnlySpan<int>.Empty;
        return EdgeTargets.AsSpan(start, end - start);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetEdgeTypes(int entityId)
    {
        if (entityId < 0 || entityId + 1 >= NodeOffsets.Length) return ReadOnlySpan<int>.Empty;
        var start = NodeOffsets[entityId];
        var end = NodeOffsets[entityId + 1];
        if (end <= start) return ReadOnlySpan<int>.Empty;
        return EdgeTypeIds.AsSpan(start, end - start);
    }

    public int GetDegree(int entityId)
    {
        if (entityId < 0 || entityId + 1 >= NodeOffsets.Length) return 0;
        var baseDeg = NodeOffsets[entityId + 1] - NodeOffsets[entityId];
        // Clamped at zero as a guard against offsets that are not monotonic.
        return baseDeg > 0 ? baseDeg : 0;
    }

    // ---- Reverse CSR accessors ----

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetIncomingNeighbors(int entityId)
    {
        if (entityId < 0 || entityId + 1 >= RevNodeOffsets.Length) return ReadOnlySpan<int>.Empty;
        var start = RevNodeOffsets[entityId];
        var end = RevNodeOffsets[entityId + 1];
        if (end <= start) return ReadOnlySpan<int>.Empty;
        return RevEdgeTargets.AsSpan(start, end - start);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetIncomingEdgeTypes(int entityId)
    {
        if (entityId < 0 || entityId + 1 >= RevNodeOffsets.Length) return ReadOnlySpan<int>.Empty;
        var start = RevNodeOffsets[entityId];
        var end = RevNodeOffsets[entityId + 1];
        if (end <= start) return ReadOnlySpan<int>.Empty;
        return RevEdgeTypeIds.AsSpan(start, end - start);
    }

    public int GetInDegree(int entityId)
    {
        if (entityId < 0 || entityId + 1 >= RevNodeOffsets.Length) return 0;
        var baseDeg = RevNodeOffsets[entityId + 1] - RevNodeOffsets[entityId];
        return baseDeg > 0 ? baseDeg : 0;
    }

    /// <summary>Edge entity IDs of the incoming edges of entityId, parallel to GetIncomingNeighbors.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetIncomingEdgeIds(int entityId)
    {
        // Empty when the reverse build had no edge IDs, even if the entity has incoming edges.
        if (RevEdgeIds.Length == 0 || entityId < 0 || entityId + 1 >= RevNodeOffsets.Length)
            return ReadOnlySpan<int>.Empty;
        var start = RevNodeOffsets[entityId];
        var end = RevNodeOffsets[entityId + 1];
        if (end <= start) return ReadOnlySpan<int>.Empty;
        return RevEdgeIds.AsSpan(start, end - start);
    }

    // ---- Schema graph accessors (archetype-level, not entity-level) ----

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetSchemaNeighbors(int archetypeId)
    {
        // Empty only before any schema build; after one, an out-of-range archetype ID throws.
        if (SchemaNodeOffsets.Length == 0)
            return ReadOnlySpan<int>.Empty;
        var start = SchemaNodeOffsets[archetypeId];
        var end = SchemaNodeOffsets[archetypeId + 1];
        var len = end - start;
        return SchemaEdgeTargets.AsSpan(start, len);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetSchemaEdgeTypes(int archetypeId)
    {
        if (SchemaNodeOffsets.Length == 0)
            return ReadOnlySpan<int>.Empty;
        var start = SchemaNodeOffsets[archetypeId];
        var end = SchemaNodeOffsets[archetypeId + 1];
        var len = end - start;
        return SchemaEdgeTypeIds.AsSpan(start, len);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetSchemaIncomingNeighbors(int archetypeId)
    {
        if (SchemaRevNodeOffsets.Length == 0)
            return ReadOnlySpan<int>.Empty;
        var start = SchemaRevNodeOffsets[archetypeId];
        var end = SchemaRevNodeOffsets[archetypeId + 1];
        var len = end - start;
        return SchemaRevEdgeTargets.AsSpan(start, len);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetSchemaIncomingEdgeTypes(int archetypeId)
    {
        if (SchemaRevNodeOffsets.Length == 0)
            return ReadOnlySpan<int>.Empty;
        var start = SchemaRevNodeOffsets[archetypeId];
        var end = SchemaRevNodeOffsets[archetypeId + 1];
        var len = end - start;
        return SchemaRevEdgeTypeIds.AsSpan(start, len);
    }

    // ---- Archetype-component CSR accessors ----

    /// <summary>Forward: archetype → declared componentIds.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetArchetypeComponents(int archetypeId)
    {
        // Empty until BuildArchetypeComponentTopology has run.
        if (ArchCompNodeOffsets.Length == 0)
            return ReadOnlySpan<int>.Empty;
        var start = ArchCompNodeOffsets[archetypeId];
        var end = ArchCompNodeOffsets[archetypeId + 1];
        return ArchCompEdgeTargets.AsSpan(start, end - start);
    }

    /// <summary>Reverse: component → archetype ids that declare it.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<int> GetComponentArchetypes(int componentId)
    {
        if (ArchCompRevNodeOffsets.Length == 0)
            return ReadOnlySpan<int>.Empty;
        var start = ArchCompRevNodeOffsets[componentId];
        var end = ArchCompRevNodeOffsets[componentId + 1];
        return ArchCompRevEdgeTargets.AsSpan(start, end - start);
    }

    public int ColumnsGrown => _archetypesById.Sum(a => a.ColumnsGrownCount);
}
