/*
 * Tracks per-query variable state (slot numbers, labels, non-entity marks) and resolves query
 * names against a World. Labels resolve to an archetype's subclass subtree, relationship type
 * names to ids, and property names to component ids. Each resolver tries an exact name first, then
 * the local name after the last colon; relationship types finally try inverse names.
 */
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Planning;

/// <summary>
/// Inverted is true only when the match came through an inverse relationship name.
/// </summary>
public readonly record struct RelTypeRootMatch(int RootId, bool Inverted);

public readonly record struct RelTypeSetMatch(IReadOnlyCollection<int> Ids, bool Inverted);

public class PlanContext
{
    private readonly World _world;
    /// <summary>
    /// Kept above every slot in _variableSlots by both AssignSlot and ForceSlot, so SlotCount can
    /// size a slot array.
    /// </summary>
    private int _nextSlot;
    private readonly Dictionary<string, int> _variableSlots = new();
    private readonly HashSet<string> _nonEntityVariables = new();
    private readonly Dictionary<string, string> _variableLabels = new();

    public PlanContext(World world)
    {
        _world = world;
    }

    public World World => _world;

    public IReadOnlyDictionary<string, int> VariableSlots => _variableSlots;

    public int SlotCount => _nextSlot;

    public IReadOnlySet<string> NonEntityVariables => _nonEntityVariables;

    public int AssignSlot(string variable)
    {
        if (_variableSlots.TryGetValue(variable, out var slot))
            return slot;
        // New variables get consecutive slots: assigning a, b, a yields 0, 1, 0.
        slot = _nextSlot++;
        _variableSlots[variable] = slot;
        return slot;
    }

    public List<Archetype>? ResolveLabel(string label)
    {
        var archetype = _world.FindArchetypeByLabel(label);
        if (archetype is null)
            return null;
        return _world.GetSubclassSubtree(archetype.Id);
    }

    public int? ResolveRelType(string typeName)
    {
        var matched = ResolveRelTypeRoot(typeName);
        if (!matched.HasValue)
            return null;
        return matched.Value.RootId;
    }

    public RelTypeSetMatch? ResolveRelTypes(string typeName)
    {
        var matched = ResolveRelTypeRoot(typeName);
        if (!matched.HasValue)
            return null;
        // Expands the matched root to its descendant relationship types, keeping the inversion
        // flag.
        return new RelTypeSetMatch(_world.GetRelTypeDescendants(matched.Value.RootId), matched.Value.Inverted);
    }

    private RelTypeRootMatch? ResolveRelTypeRoot(string typeName)
    {
        // "contains" maps to the base type when it exists, ahead of any exact-name match.
        if (typeName == "contains" && _world.HasRelType("urn:atlas:vocab:ContainsBase"))
            return new RelTypeRootMatch(_world.GetRelTypeId("urn:atlas:vocab:ContainsBase"), false);
        if (_world.HasRelType(typeName))
            return new RelTypeRootMatch(_world.GetRelTypeId(typeName), false);
        foreach (var name in _world.RelTypeNames)
        {
            // The first name in RelTypeNames whose last colon segment matches wins, so "knows"
            // matches "urn:x:knows".
            if (name.Split(':').Last() == typeName)
                return new RelTypeRootMatch(_world.GetRelTypeId(name), false);
        }
        // Only reached when no forward name matched.
        if (_world.TryGetRelTypeIdByInverseName(typeName, out var id))
            return new RelTypeRootMatch(id, true);
        return null;
    }

    public int? ResolveComponent(string propertyName)
    {
        // Try resolving by exact URI first
        if (_world.Components.TryGetId(propertyName, out var id))
            return id;
        // Try resolving by local name (suffix after last colon) for backward compatibility
        for (int i = 0; i < _world.Components.Count; i++)
        {
            // Component ids are the indices 0 to Count-1 here, and the first local-name match
            // wins.
            if (_world.Components.GetName(i).Split(':').Last() == propertyName)
                return i;
        }
        return null;
    }

    public void RegisterVariableLabel(string variable, string label)
    {
        _variableLabels[variable] = label;
    }

    public int? ResolveComponentForVariable(string variable, string propertyName)
    {
        if (_variableLabels.TryGetValue(variable, out var label))
        {
            var nameTable = _world.GetPropertyNameTable(label);
            // Ambiguous label-scoped entries fall back to the global lookup below.
            if (nameTable != null && nameTable.TryGetValue(propertyName, out var entry) && !entry.IsAmbiguous)
                return entry.ComponentId;
        }
        return ResolveComponent(propertyName);
    }

    public void ForceSlot(string variable, int slot)
    {
        _variableSlots[variable] = slot;
        // Forcing slot 5 while _nextSlot is 2 moves it to 6, so later AssignSlot calls start above
        // the forced slot.
        if (slot >= _nextSlot)
            _nextSlot = slot + 1;
    }

    public Dictionary<string, int> GetVariableSlotsCopy()
    {
        // Returns a separate dictionary, so later slot assignments do not change the copy.
        return new Dictionary<string, int>(_variableSlots);
    }

    public void MarkNonEntity(string variable)
    {
        _nonEntityVariables.Add(variable);
    }

    public void ResetNonEntityVariables(IEnumerable<string> variables)
    {
        // Replaces the whole set rather than merging into it.
        _nonEntityVariables.Clear();
        foreach (var v in variables)
            _nonEntityVariables.Add(v);
    }
}
