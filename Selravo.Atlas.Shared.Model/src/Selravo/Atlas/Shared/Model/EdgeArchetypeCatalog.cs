using System.Collections.Generic;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// EdgeArchetypeCatalog maps relType → edgeArchetypeId. Lives per dataset scope.
/// </summary>
public sealed class EdgeArchetypeCatalog
{
    private readonly Dictionary<int, int> _byRelTypeId = new();

    public void Register(int relTypeId, int edgeArchetypeId)
        => _byRelTypeId[relTypeId] = edgeArchetypeId;

    public bool TryResolve(int relTypeId, out int edgeArchetypeId)
        => _byRelTypeId.TryGetValue(relTypeId, out edgeArchetypeId);
}
