using System;
using System.Collections.Generic;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Registry mapping component name → dense Column&lt;T&gt;.
/// Component names are the property URIs.
/// IDs are dense integers assigned at startup. Columns accessed by ID, never by name in hot path.
/// </summary>
public class ComponentRegistry
{
    private readonly Dictionary<string, int> _nameToId = new();
    private readonly List<string> _idToName = new();
    private readonly List<Type> _idToType = new();

    /// <summary>Register a component type. Returns assigned ID. Idempotent — same name returns same ID.</summary>
    public int Define<T>(string name) => Define(name, typeof(T));

    /// <summary>Register a component by runtime type.</summary>
    public int Define(string name, Type type)
    {
        // A repeat name returns the first id even when the type differs, and the first registered
        // type is kept.
        if (_nameToId.TryGetValue(name, out int existing)) return existing;
        // Ids are dense and start at 0, so they can index the parallel name and type lists
        // directly.
        int id = _idToName.Count;
        _nameToId[name] = id;
        _idToName.Add(name);
        _idToType.Add(type);
        return id;
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name; use TryGetId when the name may be absent.
    /// </summary>
    public int GetId(string name) => _nameToId[name];
    public bool TryGetId(string name, out int id) => _nameToId.TryGetValue(name, out id);
    public string GetName(int id) => _idToName[id];
    public Type GetType(int id) => _idToType[id];
    public int Count => _idToName.Count;
}
