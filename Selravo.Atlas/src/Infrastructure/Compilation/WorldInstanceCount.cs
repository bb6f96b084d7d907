using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// The count of Atlas vertices in a compiled <see cref="World"/>.
/// </summary>
/// <remarks>
/// A vertex is an entity that carries a URI and whose archetype is neither a vocabulary archetype
/// (<c>urn:atlas:vocab:*</c>) nor a registered relation type.
/// </remarks>
internal static class WorldInstanceCount
{
    /// <summary>
    /// The number of vertices in <paramref name="world"/>.
    /// </summary>
    public static int Of(World world)
    {
        // Counts every entity whose archetype is a candidate and whose URI resolves to non-null.
        // This is a linear scan over all entities.
        ArgumentNullException.ThrowIfNull(world);

        // Ordinal matching is used, consistent with the ordinal prefix check below.
        var relTypeNames = new HashSet<string>(world.RelTypeNames, StringComparer.Ordinal);
        int count = 0;
        for (int e = 0; e < world.EntityCount; e++)
        {
            Archetype archetype = world.GetArchetypeById(world.GetArchetypeId(e));
            if (IsCandidateNodeArchetype(archetype.Name, relTypeNames)
                && world.TryGetUri(e, out string? uri)
                && uri != null)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Whether an archetype can carry a vertex: it is neither a vocabulary archetype nor one of the
    /// registered relation types.
    /// </summary>
    public static bool IsCandidateNodeArchetype(string archetypeName, HashSet<string> relTypeNames)
    {
        // The prefix test is ordinal and case-sensitive.
        if (archetypeName.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal))
        {
            return false;
        }

        return !relTypeNames.Contains(archetypeName);
    }
}
