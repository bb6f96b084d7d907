using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using VDS.RDF;
using VDS.RDF.Ontology;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// RDF-aware ontology persistence using dotNetRDF + Newtonsoft.Json for JSON-LD parsing.
/// </summary>
public partial class OntologyStore : IOntologyStore
{
    private void RetractRelationship(string subjectUri)
    {
        var subjNode = _graph.CreateUriNode(new Uri(subjectUri));
        var subClassOfPred = _graph.CreateUriNode(new Uri(RdfsSubClassOf));

        // Retract ATLAS structure properties first (referenced by the anonymous restriction)
        RetractTraversalProperty(subjectUri);
        RetractInverseProperty(subjectUri);

        // Retract the anonymous restriction node and its internal structure
        var restrictionTriples = _graph.GetTriplesWithSubjectPredicate(subjNode, subClassOfPred).ToList();
        foreach (var t in restrictionTriples)
        {
            if (t.Object is IBlankNode restrictionNode)
            {
                RetractBlankNodeRecursive(restrictionNode);
            }
        }

        // Retract the subject's own URI triples
        RetractBySubjectUri(subjectUri);
    }

    /// <summary>
    /// Builds a fresh, transient RDF graph containing ONLY triples written under the current
    /// save scope URI prefix, plus the blank node structures those triples reference.
    /// </summary>
    private IGraph BuildScopedGraph()
    {
        var scoped = new Graph();
        var blankNodesReferenced = new HashSet<IBlankNode>();
        var blankNodeQueue = new Queue<IBlankNode>();

        // Pass 1: copy triples whose subject is a URI in the current scope.
        foreach (var triple in _graph.Triples)
        {
            // Triples with a blank subject are skipped here; they are reached in pass 2 only when
            // some scoped triple, directly or transitively, points at them.
            if (triple.Subject is not IUriNode subjectUri)
                continue;

            var subjectStr = subjectUri.Uri.ToString();
            // Match the scope itself or anything nested underneath it using the ":" separator.
            if (subjectStr != _saveScopePrefix &&
                !subjectStr.StartsWith(_saveScopePrefix + ":"))
            {
                continue;
            }

            // Nodes are recreated in the target graph rather than reused, since blank node
            // identity is only meaningful within the graph that made it.
            scoped.Assert(CopyTripleTo(triple, scoped));

            // If this triple links to a blank node, queue it so its internal structure
            // is also carried into the scoped graph.
            if (triple.Object is IBlankNode objNode && blankNodesReferenced.Add(objNode))
            {
                blankNodeQueue.Enqueue(objNode);
            }
        }

        // Pass 2: walk each referenced blank node and pull in its own statements, recursively.
        while (blankNodeQueue.Count > 0)
        {
            var node = blankNodeQueue.Dequeue();
            foreach (var triple in _graph.GetTriplesWithSubject(node))
            {
                scoped.Assert(CopyTripleTo(triple, scoped));
                if (triple.Object is IBlankNode objNode && blankNodesReferenced.Add(objNode))
                {
                    blankNodeQueue.Enqueue(objNode);
                }
            }
        }

        return scoped;
    }

    /// <summary>
    /// Copies a triple into another graph, re-creating nodes in the target graph's own
    /// node factory. This avoids Blank-node-identity-across-graphs problems: BNode IDs
    /// are only guaranteed unique within a single graph.
    /// </summary>
    private static Triple CopyTripleTo(Triple triple, IGraph target)
    {
        var subject = CopyNodeTo(triple.Subject, target);
        var predicate = CopyNodeTo(triple.Predicate, target);
        var @object = CopyNodeTo(triple.Object, target);
        return new Triple(subject, predicate, @object);
    }

    private static INode CopyNodeTo(INode node, IGraph target) =>
        node switch
        {
            IUriNode u => target.CreateUriNode(u.Uri),
            IBlankNode b => target.CreateBlankNode(b.InternalID),
            // A language-tagged literal also reports rdf:langString as its datatype, so the
            // language is checked first.
            ILiteralNode l when !string.IsNullOrEmpty(l.Language) => target.CreateLiteralNode(l.Value, l.Language),
            ILiteralNode l when l.DataType != null => target.CreateLiteralNode(l.Value, l.DataType),
            ILiteralNode l => target.CreateLiteralNode(l.Value),
            _ => throw new ArgumentException($"Unsupported node type: {node.NodeType}")
        };

    /// <summary>
    /// Inline single-use blank node references within JSON-LD expanded form.
    /// Blank nodes referenced by exactly one @id are folded into their referencing
    /// site as inline objects.
    /// </summary>
    private static JArray InlineBlankNodes(JArray graphArray)
    {
        // Step 1: Build lookup of all blank node objects by @id
        var blankNodeLookup = new Dictionary<string, JObject>();
        foreach (var obj in graphArray.Children<JObject>())
        {
            var atId = obj["@id"]?.ToString();
            if (atId is not null && atId.StartsWith("_:"))
                blankNodeLookup[atId] = obj;
        }

        if (blankNodeLookup.Count == 0) return graphArray;

        // Step 2: Count references to each blank node (only {"@id": "_:..."} references count)
        var refCounts = blankNodeLookup.Keys.ToDictionary(k => k, _ => 0);
        foreach (var obj in graphArray.Children<JObject>())
            CountBlankNodeReferences(obj, refCounts);

        // Step 3: Determine which blank nodes can be inlined
        // A blank node is inlinable if it is referenced exactly once
        var inlineable = new Dictionary<string, JObject>();
        // Blank nodes referenced zero times or two or more times stay as top-level objects;
        // folding a shared node would duplicate its content and lose the shared identity.
        foreach (var (blankNodeId, count) in refCounts)
        {
            if (count != 1) continue;
            // The content is cloned before removing @id so the original top-level object is
            // untouched while the lookup is still being read.
            var content = (JObject)blankNodeLookup[blankNodeId].DeepClone();
            content.Remove("@id");
            inlineable[blankNodeId] = content;
        }

        // Step 4: Build new array with inlined references, skipping naked blank node objects
        var inlinedArray = new JArray();
        foreach (var obj in graphArray.Children<JObject>())
        {
            var objId = obj["@id"]?.ToString();

            // Skip if this is an inlineable blank node being removed
            if (objId is not null && inlineable.ContainsKey(objId))
                continue;

            // Replace references to inlineable blank nodes with inline object
            var replaced = ReplaceBlankNodeReferences(obj.DeepClone(), inlineable);
            inlinedArray.Add(replaced);
        }

        return inlinedArray;
    }

    /// <summary>
    /// Count occurrences of {"@id": "_:..."} which represent references to blank nodes.
    /// Only exact reference pattern {"@id": "_:..."} with no other properties are counted.
    /// </summary>
    private static void CountBlankNodeReferences(JToken token, Dictionary<string, int> refCounts)
    {
        if (token is JObject obj)
        {
            // Check if this object IS a reference (exactly {"@id": "_:..."}
            if (obj.Count == 1 && obj["@id"] is JValue idValue && idValue.Type == JTokenType.String)
            {
                var id = idValue.ToString();
                if (refCounts.ContainsKey(id))
                    refCounts[id]++;
                return;
            }

            foreach (var prop in obj.Properties())
                CountBlankNodeReferences(prop.Value, refCounts);
        }
        else if (token is JArray arr)
        {
            foreach (var item in arr)
                CountBlankNodeReferences(item, refCounts);
        }
    }

    /// <summary>
    /// Replace references to inlineable blank nodes with their inline content.
    /// Recursively processes nested structures.
    /// </summary>
    private static JToken ReplaceBlankNodeReferences(JToken token, Dictionary<string, JObject> inlineable)
    {
        if (token is JObject obj)
        {
            // Check if this object IS a reference to an inlineable blank node
            if (obj.Count == 1 && obj["@id"] is JValue idValue && idValue.Type == JTokenType.String)
            {
                var id = idValue.ToString();
                if (inlineable.TryGetValue(id, out var inlineContent))
                    return ReplaceBlankNodeReferences(inlineContent.DeepClone(), inlineable);
            }

            // Otherwise recursively process this object
            var result = new JObject();
            foreach (var prop in obj.Properties())
                result[prop.Name] = ReplaceBlankNodeReferences(prop.Value, inlineable);
            return result;
        }

        if (token is JArray arr)
        {
            return new JArray(arr.Select(item => ReplaceBlankNodeReferences(item, inlineable)));
        }

        return token;
    }

    /// <summary>
    /// Expands the root <c>@context</c> by dereferencing local file references — both the
    /// bare reference form (<c>"@context": "atlas-context.jsonld"</c>) and the array form
    /// (<c>"@context": [{...}, "atlas-context.jsonld"]</c>).
    ///
    /// A referenced context is itself a JSON document carrying a <c>@context</c>;
    /// we embed the inner contents. Recursion handles references chained through that
    /// referenced document.
    /// </summary>
    private Newtonsoft.Json.Linq.JToken ResolveContextReferences(
        IContentSource source, Newtonsoft.Json.Linq.JToken context, string fromFile)
        => ResolveContextReferences(
            source, context, fromFile,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { fromFile });

    private Newtonsoft.Json.Linq.JToken ResolveContextReferences(
        IContentSource source, Newtonsoft.Json.Linq.JToken context, string fromFile, ISet<string> visited)
    {
        // Array form: resolve each element, splicing a dereferenced context document in place
        // (flattened, since the referenced context is a JSON object we embed by value).
        if (context is Newtonsoft.Json.Linq.JArray arr)
        {
            var resolved = new Newtonsoft.Json.Linq.JArray();
            foreach (var element in arr)
            {
                var r = ResolveContextReferences(source, element, fromFile, visited);
                // A referenced document whose inner @context is itself an array comes back as an
                // array; its items are spliced flat so the result never nests arrays, e.g.
                // ["a.jsonld", {...}] where a.jsonld holds [{x},{y}] becomes [{x},{y},{...}].
                if (r is Newtonsoft.Json.Linq.JArray items)
                {
                    foreach (var item in items)
                        resolved.Add(item);
                }
                else
                {
                    resolved.Add(r);
                }
            }
            return resolved;
        }

        // Bare reference: a string element that names a local file.
        if (context is Newtonsoft.Json.Linq.JValue jv &&
            jv.Type == Newtonsoft.Json.Linq.JTokenType.String)
        {
            var reference = jv.Value<string>();
            if (reference is not null && IsLocalFilePath(reference))
            {
                // The visited set compares case-insensitively, so two references differing only in
                // letter case count as the same file and the second one is dropped as a cycle.
                var entry = ContentPath.ResolveRelative(fromFile, reference);

                // Guard against cyclic references (A → B → A → …).
                if (!visited.Add(entry))
                    return new Newtonsoft.Json.Linq.JObject();

                // A missing, unreadable or context-less referenced file falls through and leaves
                // the original reference string in place rather than failing the load.
                if (source.Exists(entry) && source.TryReadText(entry, out var json) && json is not null)
                {
                    var referenced = Newtonsoft.Json.Linq.JObject.Parse(json);
                    var innerContext = referenced["@context"];

                    // The referenced file is itself a context document: embed its
                    // @context contents, recursively, relative to it.
                    if (innerContext is not null)
                        return ResolveContextReferences(source, innerContext, entry, visited);
                }
            }
        }

        return context; // inline objects, remote URLs, unknown references pass through
    }

    /// <summary>
    /// A value is treated as a local file path if it is neither an absolute URL
    /// (http/https) nor a URN. That covers the bare relative path we emit for the
    /// domain-local @context document.
    /// </summary>
    private static bool IsLocalFilePath(string reference)
    {
        if (reference.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            reference.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            reference.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Extension- or path-like strings that are not URLs/URNs are local file references.
        return reference.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase)
            || reference.Contains('/') || reference.Contains('\\');
    }

    /// <summary>
    /// True when the node's <c>@type</c> is <c>owl:Ontology</c>, either as a single value
    /// or as one of the entries in a type array.
    /// </summary>
    private static bool IsOntologyDeclaration(JObject obj)
    {
        var type = obj["@type"];
        if (type is JValue single)
            return string.Equals(single.ToString(), "owl:Ontology", StringComparison.Ordinal);
        if (type is JArray list)
            return list.Any(t => string.Equals(t.ToString(), "owl:Ontology", StringComparison.Ordinal));
        return false;
    }

    /// <summary>
    /// Sort rank for a node key: its position in <c>KeyOrder</c>, else after every ranked key.
    /// </summary>
    private static int KeyRank(string name)
    {
        var rank = Array.IndexOf(KeyOrder, name);
        // Unknown keys all share the rank KeyOrder.Length, placing them after every listed key;
        // the ordinal name sort then orders them among themselves.
        return rank >= 0 ? rank : KeyOrder.Length;
    }

    /// <summary>
    /// Recursively collapse expanded RDF literals into plain JSON values. Canonical form uses
    /// native JSON booleans (which the vocabulary coerces to <c>xsd:boolean</c>) rather than wrapping
    /// them in typed literal objects, so booleans are well supported and stay aligned with Atlas's own
    /// output. Also collapses integer typed literals to plain JSON numbers.
    /// </summary>
    private static JToken Canonicalize(Newtonsoft.Json.Linq.JToken token, IReadOnlySet<string> booleanTerms)
    {
        if (token is JObject obj)
        {
            // Integer literals are tried before booleans; each collapse only accepts an object
            // with exactly two members, so a literal with extra members such as @language is kept
            // as an object.
            if (TryCollapseIntegerLiteral(obj, out var number)) return number;
            // Catches a `{"@value": ..., "@type": "xsd:boolean"}` literal and collapses it to a plain boolean.
            if (TryCollapseBooleanLiteral(obj, out var flag)) return flag;

            var coerced = new JObject();
            var props = obj.Properties()
                // Keys listed in KeyOrder come first in that order; all other keys follow
                // in alphabetical (ordinal) order.
                .OrderBy(p => KeyRank(p.Name))
                .ThenBy(p => p.Name, StringComparer.Ordinal);
            foreach (var prop in props)
            {
                var value = Canonicalize(prop.Value, booleanTerms);
                // Terms the context coerces to xsd:boolean may arrive as the strings
                // "true"/"false"; the already-canonicalized value is turned back into JSON
                // booleans, including inside arrays.
                coerced[prop.Name] = booleanTerms.Contains(prop.Name)
                    ? RestoreCoercedBooleans(value)
                    : value;
            }
            return coerced;
        }
        if (token is JArray arr)
        {
            return new JArray(arr.Select(item => Canonicalize(item, booleanTerms)));
        }
        return token;
    }

    /// <summary>
    /// Key names that originate from an `xsd:boolean` <c>typedLiteral</c>. We collect every term
    /// whose JSON-LD definition carries the boolean type, walking the merged initial context — so
    /// the set is derived from the vocabulary, not hardcoded. <see cref="Canonicalize"/> then
    /// restores string <c>"true"</c>/<c>"false"</c> values of such terms to plain JSON booleans.
    /// </summary>
    private static IReadOnlySet<string> CollectBooleanCoercedTerms(JToken context)
    {
        var terms = new HashSet<string>(StringComparer.Ordinal);
        CollectBooleanCoercedTerms(context, terms);
        return terms;
    }

    // Walks every object and array: a key whose value is an object typed xsd:boolean (a term
    // definition or a typed literal) is a boolean-coerced term.
    private static void CollectBooleanCoercedTerms(JToken token, HashSet<string> terms)
    {
        if (token is JArray array)
        {
            foreach (var item in array) CollectBooleanCoercedTerms(item, terms);
            return;
        }
        if (token is not JObject obj) return;
        foreach (var property in obj.Properties())
        {
            if (property.Value is JObject definition
                && definition["@type"]?.Type == JTokenType.String
                && definition["@type"]!.ToString() is "xsd:boolean" or "http://www.w3.org/2001/XMLSchema#boolean")
            {
                terms.Add(property.Name);
            }
            CollectBooleanCoercedTerms(property.Value, terms);
        }
    }

    private static JToken RestoreCoercedBooleans(JToken token) =>
        token switch
        {
            // The canonical boolean literal lexical forms are exactly "true" and "false".
            JValue { Type: JTokenType.String } v
                when v.ToString() is "true" or "false" =>
                new JValue(v.ToString() == "true"),
            JArray arr => new JArray(arr.Select(RestoreCoercedBooleans)),
            _ => token
        };

    /// <summary>
    /// Collapses a two-member <c>{"@value": true|false, "@type": "xsd:boolean"}</c> literal to a
    /// plain JSON boolean. The type may be given compacted (<c>xsd:boolean</c>) or as the full IRI;
    /// anything else falls through untouched.
    /// </summary>
    private static bool TryCollapseBooleanLiteral(JObject obj, out JToken flag)
    {
        flag = JValue.CreateNull();

        if (obj.Count != 2 || obj["@value"] is not JValue value)
            return false;

        var type = obj["@type"]?.ToString();
        if (type is not ("xsd:boolean" or XsdBoolean))
            return false;

        var lexical = value.ToString();
        if (lexical is not ("true" or "false"))
            return false;

        flag = new JValue(lexical == "true");
        return true;
    }

    /// <summary>
    /// Collapses a two-member <c>{"@value": N, "@type": "xsd:int"}</c> literal to a plain JSON number.
    /// Only exact two-member literals are collapsed; anything else (additional members like
    /// <c>@language</c>) safely falls through untouched.
    /// </summary>
    private static bool TryCollapseIntegerLiteral(JObject obj, out JToken number)
    {
        number = JValue.CreateNull();

        if (obj.Count != 2 || obj["@value"] is not JValue value)
            return false;

        var type = obj["@type"]?.ToString();
        if (type is not ("xsd:int" or "xsd:integer" or "http://www.w3.org/2001/XMLSchema#int" or XsdInteger))
            return false;

        // Values outside the long range fail to parse and the literal stays a typed object instead
        // of losing precision.
        if (long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            number = new JValue(n);
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when a value renders as one short line: a scalar, a JSON-LD type/value
    /// reference (<c>{"@id": ...}</c>), or an array/object whose members are all
    /// simple leaves.
    /// </summary>
    private static bool IsInlineable(JToken token) => token switch
    {
        JValue => true,
        JObject o => o.Properties().All(p => IsSimpleLeaf(p.Value)),
        JArray a => a.All(IsSimpleLeaf),
        _ => false
    };

    private static bool IsSimpleLeaf(JToken token) =>
        token is JValue
        || (token is JObject o && o.Count == 1 && o["@id"] is JValue);

    /// <summary>
    /// Renders a root JSON-LD object in the ontology style used across this
    /// domain: one root key per line, ontology members expanded one per line,
    /// short leaves inline, and per-entity arrays one entity per line.
    /// </summary>
    private static string PrettyPrintJsonLd(JObject root)
    {
        var sb = new StringBuilder();
        sb.Append("{\n");

        var props = root.Properties().ToList();
        for (int i = 0; i < props.Count; i++)
        {
            sb.Append(Pad(1)).Append(Scalar(props[i].Name)).Append(": ");
            switch (props[i].Value)
            {
                case JArray arr:
                    // One entity per line in the per-entity arrays.
                    WriteArray(sb, arr, 1, forceExpandElements: true);
                    break;
                case JObject obj:
                    WriteObject(sb, obj, 1);
                    break;
                default:
                    WriteValue(sb, props[i].Value, 1);
                    break;
            }
            sb.Append(i < props.Count - 1 ? ",\n" : "\n");
        }

        sb.Append("}\n");
        return sb.ToString();
    }

    /// <summary>Renders any value at the given indentation level.</summary>
    private static void WriteValue(StringBuilder sb, JToken token, int indent)
    {
        switch (token)
        {
            case JObject obj when TryInline(obj, out var inlined):
                sb.Append(inlined);
                break;
            case JObject obj:
                WriteObject(sb, obj, indent);
                break;

            case JArray arr when TryInline(arr, out var inlined):
                sb.Append(inlined);
                break;
            case JArray arr:
                WriteArray(sb, arr, indent, forceExpandElements: false);
                break;

            default:
                sb.Append(Scalar((JValue)token));
                break;
        }
    }

    /// <summary>Renders an object: members expanded one per line, inline when short.</summary>
    private static void WriteObject(StringBuilder sb, JObject obj, int indent)
    {
        if (obj.Count == 0)
        {
            sb.Append("{}");
            return;
        }

        sb.Append("{\n");
        var props = obj.Properties().ToList();
        for (int i = 0; i < props.Count; i++)
        {
            sb.Append(Pad(indent + 1)).Append(Scalar(props[i].Name)).Append(": ");
            WriteValue(sb, props[i].Value, indent + 1);
            sb.Append(i < props.Count - 1 ? ",\n" : "\n");
        }
        sb.Append(Pad(indent)).Append('}');
    }

    /// <summary>
    /// Renders an array: one element per line. When <paramref name="forceExpandElements"/> is set,
    /// object elements are always expanded; otherwise each element renders as any other value.
    /// </summary>
    private static void WriteArray(StringBuilder sb, JArray arr, int indent, bool forceExpandElements)
    {
        if (arr.Count == 0)
        {
            sb.Append("[]");
            return;
        }

        sb.Append("[\n");
        for (int i = 0; i < arr.Count; i++)
        {
            sb.Append(Pad(indent + 1));
            // Forced expansion applies only to object elements, so each top-level entity starts on
            // its own line even when it would fit within MaxInlineLength.
            if (forceExpandElements && arr[i] is JObject o)
                WriteObject(sb, o, indent + 1);
            else
                WriteValue(sb, arr[i], indent + 1);
            sb.Append(i < arr.Count - 1 ? ",\n" : "\n");
        }
        sb.Append(Pad(indent)).Append(']');
    }

    private static bool TryInline(JToken token, out string rendered)
    {
        rendered = "";
        if (!IsInlineable(token))
            return false;

        var single = InlineRender(token);
        if (single.Length > MaxInlineLength)
            return false;

        rendered = single;
        return true;
    }

    /// <summary>Single-line JSON rendering with comma-space separators.</summary>
    private static string InlineRender(JToken token) => token switch
    {
        JObject obj => "{" + string.Join(", ", obj.Properties()
            .Select(p => Scalar(p.Name) + ": " + InlineRender(p.Value))) + "}",
        JArray arr => "[" + string.Join(", ", arr.Select(InlineRender)) + "]",
        _ => Scalar((JValue)token)
    };

    /// <summary>
    /// Two spaces per level, e.g. level 3 gives six spaces.
    /// </summary>
    private static string Pad(int indent) => new(' ', 2 * indent);

    /// <summary>
    /// Names go through the JSON writer too, so quotes and escaping match those of values.
    /// </summary>
    private static string Scalar(string name) => Scalar(new JValue(name));

    private static string Scalar(JValue value)
    {
        // Invariant culture keeps numbers written with "." as the decimal separator whatever the
        // machine's locale.
        using var sw = new StringWriter(CultureInfo.InvariantCulture);
        using (var writer = new Newtonsoft.Json.JsonTextWriter(sw))
        {
            value.WriteTo(writer);
        }
        return sw.ToString();
    }

    /// <summary>
    /// Builds a JSON-LD context with the standard RDF/OWL prefixes, the Atlas vocabulary
    /// prefix and one prefix per ontology namespace found in the graph.
    /// </summary>
    private static JObject BuildContextWithDomainPrefixes(IGraph graph)
    {
        var context = new JObject
        {
            ["@version"] = 1.1,
            ["rdf"] = "http://www.w3.org/1999/02/22-rdf-syntax-ns#",
            ["rdfs"] = "http://www.w3.org/2000/01/rdf-schema#",
            ["owl"] = "http://www.w3.org/2002/07/owl#",
            ["xsd"] = "http://www.w3.org/2001/XMLSchema#",
            ["atlas"] = "urn:atlas:vocab:"
        };

        // Domain prefixes are added after the standard ones, so a domain named like "rdf" or "owl"
        // would replace that standard entry.
        foreach (var (prefix, iri) in ExtractDomainPrefixes(graph))
            context[prefix] = iri;

        return context;
    }

    /// <summary>
    /// Collects the ontology prefixes used by subjects and objects in the graph, sorted,
    /// each paired with its namespace IRI.
    /// </summary>
    private static IEnumerable<(string Prefix, string Iri)> ExtractDomainPrefixes(IGraph graph)
    {
        var ontologyBase = "urn:atlas:ontology:";
        var prefixes = new HashSet<string>();
        foreach (var triple in graph.Triples)
        {
            CollectOntologyPrefix(triple.Subject, ontologyBase, prefixes);
            CollectOntologyPrefix(triple.Object, ontologyBase, prefixes);
        }

        // Sorting the prefixes keeps the generated context in the same order on every save; for
        // example prefix "sales" maps to "urn:atlas:ontology:sales:".
        return prefixes
            .OrderBy(p => p)
            .Select(p => (p, ontologyBase + p + ":"));
    }
}
