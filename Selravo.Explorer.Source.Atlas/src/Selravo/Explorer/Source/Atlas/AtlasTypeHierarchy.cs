using Selravo.Atlas.Client;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Follows an <see cref="AtlasType"/>'s parent chain to decide which query types a symbol filter
/// applies to. A message whose declared type <em>inherits</em> the queried type is just as
/// in-scope as one that declares it directly.
/// </summary>
internal static class AtlasTypeHierarchy
{
    /// <summary>
    /// Returns the URIs of every type that makes a message part of <paramref name="typeUri"/>.
    /// These are the type itself and each ancestor up its <see cref="AtlasType.ParentTypeUri"/>
    /// chain, looked up in <paramref name="allTypes"/>. The walk is cycle-safe: an already-seen
    /// URI ends it. A base type with no declared parent just yields itself.
    /// </summary>
    public static IReadOnlySet<String> ApplicableTypeUris(String typeUri, IReadOnlyList<AtlasType> allTypes)
    {
        // Later types with the same URI overwrite earlier ones. Types with no URI cannot be looked
        // up.
        var byUri = new Dictionary<String, String?>(StringComparer.Ordinal);
        foreach (var type in allTypes)
        {
            if (!String.IsNullOrEmpty(type.Uri))
            {
                byUri[type.Uri] = type.ParentTypeUri;
            }
        }

        // The queried URI is always included, even when allTypes does not contain it.
        var applicable = new HashSet<String>(StringComparer.Ordinal) { typeUri };
        var current = typeUri;
        // Stops when a type has no known entry or no parent, or when Add fails on a URI already
        // seen, which breaks cycles.
        while (byUri.TryGetValue(current, out var parent)
               && !String.IsNullOrEmpty(parent)
               && applicable.Add(parent))
        {
            current = parent;
        }
        return applicable;
    }
}
