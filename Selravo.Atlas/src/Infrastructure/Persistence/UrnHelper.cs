using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

public static class UrnHelper
{
    private const string ScopePrefix = "urn:atlas:ontology:";
    private const string VocabPrefix = "urn:atlas:vocab:";

    public static string BuildUri(string scope, string localName)
        => $"{ScopePrefix}{scope}:{localName}";

    public static string ExtractLocalName(string uri)
    {
        // The localName is everything after the last colon; a value without one is returned whole.
        var idx = uri.LastIndexOf(':');
        return idx < 0 ? uri : uri[(idx + 1)..];
    }

    // Values that are already fully-qualified or namespace-prefixed are passed through unchanged.
    private static bool IsAlreadyResolved(string value) =>
        value.StartsWith("urn:", StringComparison.Ordinal) ||
        value.StartsWith("http://", StringComparison.Ordinal) ||
        value.StartsWith("https://", StringComparison.Ordinal) ||
        value.StartsWith("xsd:", StringComparison.Ordinal) ||
        value.StartsWith("rdf:", StringComparison.Ordinal) ||
        value.StartsWith("rdfs:", StringComparison.Ordinal) ||
        value.StartsWith("owl:", StringComparison.Ordinal);

    // A scoped ':'-curie under the reserved "atlas" authority expands to the built-in vocab
    // namespace. A foreign prefix is returned as a scope-qualified URI.
    private static string? ExpandScopedCurie(string value)
    {
        var colon = value.IndexOf(':');
        // A colon at index 0 or no colon at all means this is not a curie, so the caller falls
        // back to scope qualification.
        if (colon <= 0) return null;
        // Only the exact "atlas" prefix maps to vocab; e.g. "atlas:Foo" becomes the vocab prefix
        // plus "Foo", while "acme:Foo" becomes the ontology prefix plus "acme:Foo".
        return string.Equals(value.Substring(0, colon), "atlas", StringComparison.Ordinal)
            ? VocabPrefix + value[(colon + 1)..]
            : $"{ScopePrefix}{value}";
    }

    // Resolve a localName to a URI. Values already carrying a scheme or known namespace prefix
    // pass through unchanged; other ':' curies expand to the vocab namespace under the reserved
    // "atlas" authority or are scope-qualified as written; an unqualified localName is built
    // into the caller's scope.
    public static string? ResolveToUri(string scope, string? localName)
    {
        if (localName is null) return null;
        // Known-namespace checks run before curie expansion, so "xsd:int" is never scope-qualified
        // as a foreign prefix.
        if (IsAlreadyResolved(localName)) return localName;
        var scoped = ExpandScopedCurie(localName);
        if (scoped is not null) return scoped;
        return BuildUri(scope, localName);
    }

    // Resolve a localName to a URI. If the name is already a full URI (starts with a scheme),
    // it is returned as-is. Otherwise the scope-qualified URI is checked first; if
    // that does not exist in the store, it falls back to matching by localName across all
    // loaded imports (covers names like SimpleValueDataTypes whose scope doesn't match the caller).
    // A core vocab root — the few names that are NOT in the caller's scope but ARE a known,
    // fixed URI: the built-in root class every NodeType derives subClassOf (vocab:NodeBase).
    // Re-qualifying any of these into the caller's scope would point at a URI that doesn't
    // exist and break the write (a baseType that isn't in its own scope). The scope-miss
    // interception applies only to names in this closed set.
    private static readonly IReadOnlyDictionary<string, string> VocabRootsByLocalName =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["NodeBase"] = VocabPrefix + "NodeBase",
        };

    public static string? ResolveToExistingUri(string scope, string? localName, Func<string, bool> existsInStore, IEnumerable<string> allUris)
    {
        if (localName is null) return null;
        if (IsAlreadyResolved(localName)) return localName;
        var scoped = ExpandScopedCurie(localName);
        if (scoped is not null) return scoped;
        var fullUri = BuildUri(scope, localName);
        // The scope-qualified URI is preferred whenever it exists, even when another scope holds
        // the same localName.
        if (existsInStore(fullUri)) return fullUri;
        // A core vocab root resolves to its known URI even when the defining vocab is not yet
        // loaded into the store, so a baseType naming NodeBase does not land on a
        // scope-qualified URI that differs from the vocab one.
        if (VocabRootsByLocalName.TryGetValue(localName, out var vocabUri)) return vocabUri;
        // The fallback takes the first loaded URI with a matching localName, so which wins follows
        // the order of allUris; with no match the scope-qualified URI is returned.
        return allUris.FirstOrDefault(u => ExtractLocalName(u) == localName) ?? fullUri;
    }

    // Resolve a class-level reference (a referenced class used as a subPropertyOf head, an association
    // endpoint, or a grouping reference) to its URI, preferring a URI that is a real declared class.
    //
    // The bare-name lookup is scope-first then family-fallback — see ResolveToExistingUri. Its
    // candidate is accepted when it is a declared class (classExists). Otherwise the built-in
    // vocab:<localName> URI is tried, and taken when it is a declared class. When neither is a
    // declared class, the candidate from the scope lookup is returned so in-batch definitions
    // still resolve.
    public static string? ResolveEndpointUri(
        string scope,
        string? localName,
        Func<string, bool> nodeTypeExists,
        IEnumerable<string> nodeTypeUris,
        Func<string, bool> classExists)
    {
        if (localName is null) return null;
        if (IsAlreadyResolved(localName)) return localName;
        var resolved = ResolveToExistingUri(scope, localName, nodeTypeExists, nodeTypeUris);
        // A candidate that exists only as a node type but not as a declared class loses to a
        // declared vocab class of the same name.
        if (resolved is not null && classExists(resolved)) return resolved;
        var vocabUri = VocabPrefix + localName;
        if (classExists(vocabUri)) return vocabUri;
        // May be a URI not yet in the store, which lets definitions staged in the same batch
        // resolve.
        return resolved;
    }

    // Bare vocab URI for intrinsic / built-in reference names — the forms whose vocab URIs were
    // minted under the reserved "atlas" authority. A value already carrying a scheme is returned
    // as-is; any other name maps to the reserved vocab URI, regardless of what the caller's scope
    // expander would map a foreign ':' ref to.
    public static string ResolveToVocabUri(string localName)
    {
        if (localName.StartsWith("urn:") || localName.StartsWith("http://") || localName.StartsWith("https://"))
            return localName;
        return VocabPrefix + localName;
    }

    // Resolve each property reference to an existing property URI (blank entries skipped,
    // duplicates collapsed, order kept).
    public static IReadOnlyList<string> ResolveToExistingPropertyUris(
        string scope, IReadOnlyList<string>? propertyRefs, IOntologyStore ontology)
    {
        // Null and empty both give an empty list, never null.
        if (propertyRefs is null || propertyRefs.Count == 0) return Array.Empty<string>();
        // Snapshot the loaded property URIs once so the family-fallback resolver does not re-enumerate
        // the ontology per entry.
        var allPropertyUris = ontology.GetProperties().Select(p => p.Uri).ToList();
        var result = new List<string>();
        var seen = new HashSet<string>();
        foreach (var candidate in propertyRefs)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var uri = ResolveToExistingUri(scope, candidate, ontology.PropertyExists, allPropertyUris);
            // The set collapses references that resolve to the same URI even when written
            // differently, for example bare and fully qualified.
            if (uri is not null && seen.Add(uri)) result.Add(uri);
        }
        return result;
    }
}
