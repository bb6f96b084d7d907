using Newtonsoft.Json.Linq;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using VDS.RDF;
using VDS.RDF.Ontology;

namespace Selravo.Atlas.Infrastructure.Persistence;


/// <summary>
/// Loads an ontology and its imported libraries and answers structural,
/// inheritance- and import-aware queries — what a value set is, what a
/// property may attach to, what a compound holds.
/// </summary>
public partial class OntologyStore : IOntologyStore
{
    /// <summary>
    /// Prefixes every ontology can use without declaring them, such as "xsd" in "xsd:boolean".
    /// </summary>
    private static readonly Dictionary<string, string> WellKnownPrefixes = new()
    {
        ["xsd"] = "http://www.w3.org/2001/XMLSchema#",
        ["rdfs"] = "http://www.w3.org/2000/01/rdf-schema#",
        ["owl"] = "http://www.w3.org/2002/07/owl#",
        ["rdf"] = "http://www.w3.org/1999/02/22-rdf-syntax-ns#"
    };

    /// <summary>
    /// The scalar datatypes a value-map's key scale supports.
    /// </summary>
    private static readonly HashSet<string> SupportedEnumKeyTypes = new(StringComparer.Ordinal)
    {
        "http://www.w3.org/2001/XMLSchema#integer",
        "http://www.w3.org/2001/XMLSchema#long",
        "http://www.w3.org/2001/XMLSchema#float",
        "http://www.w3.org/2001/XMLSchema#double",
        "http://www.w3.org/2001/XMLSchema#boolean",
        "http://www.w3.org/2001/XMLSchema#string",
    };

    /// <summary>
    /// The active ontology's own graph.
    /// </summary>
    private readonly OntologyGraph _graph = new();

    /// <summary>
    /// Prefix → namespace IRI, merged from every loaded library's <c>@context</c>.
    /// </summary>
    private readonly Dictionary<string, string> _libraryPrefixes = new();

    /// <summary>
    /// Prefixes written as ontology identifiers; each must be declared by
    /// an imported library's <c>@context</c>.
    /// </summary>
    private readonly HashSet<string> _entryPointPrefixes = new();

    /// <summary>
    /// Preferred order of keys when writing a JSON-LD node; keys not listed here have no place in
    /// it.
    /// </summary>
    private static readonly string[] KeyOrder =
    [
        "@id", "@type", "@value", "@language", "@list", "@set",
        "rdfs:label", "rdfs:comment", "rdfs:domain", "rdfs:range",
        "rdfs:subClassOf", "rdfs:subPropertyOf", "owl:onProperty",
        "owl:allValuesFrom", "owl:someValuesFrom", "owl:intersectionOf",
        "owl:unionOf", "fno:predicate", "fno:required", "fno:type",
        "fno:expects", "fno:returns", "fno:function", "fno:implementation"
    ];

    public OntologyStore() { }

    /// <summary>
    /// Adds the prefix of an ontology-namespaced URI node (the part of its
    /// local name before the first colon) to <paramref name="prefixes"/>.
    /// </summary>
    private static void CollectOntologyPrefix(INode node, string ontologyBase, HashSet<string> prefixes)
    {
        if (node is not IUriNode uriNode)
        {
            return;
        }

        var uri = uriNode.Uri.ToString();
        // A URI outside the ontology base has no ontology prefix, so it adds nothing.
        if (!uri.StartsWith(ontologyBase))
        {
            return;
        }

        var local = uri.Substring(ontologyBase.Length);
        var colon = local.IndexOf(':');
        // Requires a colon after at least one character; a local name such as ":x" has an empty
        // prefix and is skipped.
        if (colon > 0)
        {
            prefixes.Add(local.Substring(0, colon));
        }
    }

    private static bool CanonicalParametersEqual(
        IReadOnlyDictionary<string, string>? x, IReadOnlyDictionary<string, string>? y)
    {
        // A missing parameter map counts as empty, so null and an empty map compare equal.
        x ??= new Dictionary<string, string>();
        y ??= new Dictionary<string, string>();
        // Equal means the same keys with ordinally equal values; order does not matter and letter
        // case does.
        return x.Count == y.Count && x.All(kv =>
            y.TryGetValue(kv.Key, out var value) && string.Equals(value, kv.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// With an index given, only that index is consulted and an unknown URI yields null rather than
    /// a store lookup.
    /// </summary>
    private PropertyDefinition? ResolveReference(string uri, IReadOnlyDictionary<string, PropertyDefinition>? propLookup)
        => propLookup is null
            ? GetProperty(uri)
            : propLookup.TryGetValue(uri, out var indexed) ? indexed : null;

    private static void CollectBooleanTerms(
        Newtonsoft.Json.Linq.JToken node,
        HashSet<string> terms)
    {
        Newtonsoft.Json.Linq.JArray? array;
        // Arrays are walked element by element, so terms in nested context arrays are found too.
        if ((array = node as Newtonsoft.Json.Linq.JArray) is not null)
        {
            foreach (var item in array)
            {
                CollectBooleanTerms(item, terms);
            }

            return;
        }

        if ((node as Newtonsoft.Json.Linq.JObject) is not { } obj)
        {
            return;
        }

        foreach (var entry in obj.Properties())
        {
            // JSON-LD keywords ("@vocab", "@base") are skipped; only term definitions whose
            // "@type" names a boolean are collected.
            if (!entry.Name.StartsWith('@')
                && (entry.Value as Newtonsoft.Json.Linq.JObject) is { } valueObject
                && IsBooleanBackedTerm(valueObject["@type"]))
            {
                terms.Add(entry.Name);
            }
        }
    }

    /// <summary>
    /// Accepts the compact "xsd:boolean" form as well as the full XsdBoolean value.
    /// </summary>
    private static bool IsBooleanBackedTerm(Newtonsoft.Json.Linq.JToken? type)
        => type is Newtonsoft.Json.Linq.JValue value && value.ToString() is "xsd:boolean" or XsdBoolean;
}
