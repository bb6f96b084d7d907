/*
 * Exposes read-only agent tools that describe a library's ontology (libraries, nodes, properties,
 * relationships, functions, data types and enumeration types), returning markdown-style text or a
 * JSON export. GetTools wraps each private tool method with AIFunctionFactory, so the Description
 * attributes on methods and parameters become what the agent sees. Each tool reads the branch from
 * the execution context, sends a MediatR query through a fresh DI scope, turns a failed Result
 * into an "ERROR:" string, and formats the value with the static helpers below. Detail tools load
 * the whole definition list, then pick one entry by scope-first name resolution, which can return
 * an ambiguity error instead of a match.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Application.V2.Libraries.Nodes;
using Selravo.Atlas.Application.V2.Libraries.Properties;
using Selravo.Atlas.Application.V2.Libraries.Relationships;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Tool provider for library ontology inspection. Exposes the library list plus per-library
/// node, property, relationship, function, data type and enumeration type metadata for the
/// agent's chat.
/// </summary>
public class LibraryToolProvider : IToolProvider
{
    /// <summary>
    /// Used to open a new DI scope for every query, so scoped services such as the sender and its
    /// handlers' dependencies are disposed once that query finishes.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Read on every tool call to find the branch; apart from the scope factory, this is the
    /// provider's only state.
    /// </summary>
    private readonly IAgentExecutionContext _executionContext;

    public LibraryToolProvider(IServiceScopeFactory scopeFactory, IAgentExecutionContext executionContext)
    {
        _scopeFactory = scopeFactory;
        _executionContext = executionContext;
    }

    /// <summary>
    /// Identifier reported for this provider; it is separate from the individual tool names below.
    /// </summary>
    public string Name => "LibraryToolProvider";

    /// <summary>
    /// An iterator, so tool objects are rebuilt on each enumeration. The explicit names fix the
    /// tool names the agent calls, whatever the method names are.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(
            ListLibraries,
            name: "ListLibraries");

        yield return AIFunctionFactory.Create(
            ListLibraryNodes,
            name: "ListLibraryNodes");

        yield return AIFunctionFactory.Create(
            GetLibraryNode,
            name: "GetLibraryNode");

        yield return AIFunctionFactory.Create(
            ListLibraryProperties,
            name: "ListLibraryProperties");

        yield return AIFunctionFactory.Create(
            GetLibraryProperty,
            name: "GetLibraryProperty");

        yield return AIFunctionFactory.Create(
            ListLibraryRelationships,
            name: "ListLibraryRelationships");

        yield return AIFunctionFactory.Create(
            GetLibraryRelationship,
            name: "GetLibraryRelationship");

        yield return AIFunctionFactory.Create(
            ListLibraryFunctions,
            name: "ListLibraryFunctions");

        yield return AIFunctionFactory.Create(
            GetLibraryFunction,
            name: "GetLibraryFunction");

        yield return AIFunctionFactory.Create(
            GetLibraryExportJson,
            name: "GetLibraryExportJson");

        yield return AIFunctionFactory.Create(
            ListLibraryDataTypes,
            name: "ListLibraryDataTypes");

        yield return AIFunctionFactory.Create(
            GetLibraryDataType,
            name: "GetLibraryDataType");

        yield return AIFunctionFactory.Create(
            ListLibraryEnumTypes,
            name: "ListLibraryEnumTypes");

        yield return AIFunctionFactory.Create(
            GetLibraryEnumType,
            name: "GetLibraryEnumType");
    }

    #region Tool Functions

    /// <summary>
    /// The Description text is the tool description the agent reads when it chooses a tool.
    /// </summary>
    [Description("List all available libraries. Returns name and description for each library.")]
    private async Task<string> ListLibraries()
    {
        // The branch is resolved per call rather than stored in the constructor, so one provider
        // instance follows whatever branch the current execution context reports.
        var result = await SendQuery(new GetAllLibrariesQuery(ResolveBranch()));

        // A failed query becomes plain text rather than an exception, so the agent receives the
        // error message as the tool's output.
        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var libraries = result.Value;

        // An empty list gets a sentence, so the agent never receives an empty string.
        if (libraries.Count == 0)
            return "No libraries found.";

        // Example: Name "Core", Description "Base types", IsReadOnly true renders "- **Core**:
        // Base types (read-only)". A blank description drops the ": ..." part entirely.
        return string.Join("\n", libraries.Select(l =>
            $"- **{l.Name}**{(string.IsNullOrWhiteSpace(l.Description) ? "" : $": {l.Description}")}" +
            $"{(l.IsReadOnly ? " (read-only)" : "")}"));
    }

    [Description("List all node types (classes) defined in a library's ontology. Returns name, label, parent type, and property count for each node.")]
    private async Task<string> ListLibraryNodes(
        [Description("Library name")] string library)
    {
        // Per the provenance helper, this node list can also contain nodes imported from
        // dependencies; these show a "(from X)" suffix.
        var result = await SendQuery(new GetLibraryNodesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        // Materialized once, so the Count check and the Select below do not enumerate the query
        // result twice.
        var nodes = result.Value.ToList();

        if (nodes.Count == 0)
            return "No node types defined in this library.";

        // Shows the full URI rather than the local name, so imported entries that share a local
        // name stay distinguishable. An empty ParentType renders as "none" through
        // ExtractLocalName.
        return string.Join("\n", nodes.Select(n =>
            $"- **{n.Uri}**{FormatProvenance(n.SourceLibrary)} (Kind: {FormatKind(n.Kind)}, Label: {n.Label ?? "none"}, Parent: {ExtractLocalName(n.ParentType)}, Properties: {n.Properties.Count()}{(n.IsAbstract ? ", Abstract" : "")})"));
    }

    [Description(
        "Get detailed information about a specific node type in a library, including all its\r\n" +
        "properties. Accepts a plain local name (scope-first: the library's own node wins over\r\n" +
        "an imported same-name one), a full URN, or a 'Library:LocalName' qualifier to reach an\r\n" +
        "imported definition directly (issue #473 — list tools already surface imported\r\n" +
        "definitions; this makes them fetchable instead of a dead-end list-then-drill). A local\r\n" +
        "name declared in more than one imported library returns an ambiguity error listing\r\n" +
        "every candidate URN instead of guessing.")]
    private async Task<string> GetLibraryNode(
        [Description("Library name")] string library,
        [Description("Node type local name (e.g., 'Equipment'), full URN, or 'Library:LocalName' qualifier")] string nodeName)
    {
        // There is no single-node query here. The whole list is fetched and the match is picked in
        // memory, which also supplies the candidates for ambiguity checks.
        var result = await SendQuery(new GetLibraryNodesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var nodes = result.Value.ToList();

        // Each candidate is reduced to its URI and declaring library, the only facts name
        // resolution needs.
        var resolution = ResolveLocalName(library, nodeName, nodes.Select(n => (n.Uri, n.SourceLibrary)).ToList());
        // Ambiguity is checked before lookup. The full entity list is passed again so the error
        // can add each candidate's declaring library.
        if (resolution.AmbiguousCandidates is not null)
            return FormatAmbiguityError("node", nodeName, resolution.AmbiguousCandidates,
                nodes.Select(n => (n.Uri, n.SourceLibrary)).ToList());
        // Matching is exact string equality on the URI. A URN or qualifier naming nothing in the
        // list falls through to the not-found error.
        var node = resolution.ResolvedUri is null ? null : nodes.FirstOrDefault(n => n.Uri == resolution.ResolvedUri);

        // The not-found message quotes the name as the caller typed it, not the resolved URI.
        if (node is null)
            return $"ERROR: {Error.EntityNotFound("Node", nodeName).Message}";

        // Rendering is split into a static method so it depends only on the chosen definition.
        return RenderNodeDetail(node);
    }

    // The detail body rendered by GetLibraryNode.
    private static string RenderNodeDetail(NodeDefinition node)
    {
        // Uses the node-aware FormatRange overload, so this node's own type pins are appended to
        // each property's range.
        var propDetails = node.Properties.Select(p =>
            $"  - {p.Uri}{FormatProvenance(p.SourceLibrary)}: {FormatRange(node, p)}{FormatEnumSuffix(p.EnumType)} ({(p.IsObjectProperty ? "object" : "data")} property)");

        // Lines come in a fixed order; the Abstract line appears only when the node is abstract,
        // and absent label or comment show as "none".
        return $"**{node.Uri}**{FormatProvenance(node.SourceLibrary)}\n" +
               $"- Kind: {FormatKind(node.Kind)}\n" +
               $"- Label: {node.Label ?? "none"}\n" +
               $"- Comment: {node.Comment ?? "none"}\n" +
               $"- Parent: {ExtractLocalName(node.ParentType)}\n" +
               (node.IsAbstract ? "- Abstract: true\n" : "") +
               $"- Properties:\n{string.Join("\n", propDetails)}";
    }

    [Description("List all properties defined in a library's ontology.")]
    private async Task<string> ListLibraryProperties(
        [Description("Library name")] string library)
    {
        // Like the node list, this list can include properties imported from dependencies.
        var result = await SendQuery(new GetLibraryPropertiesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        // Materialized once for the Count check and the Select below.
        var properties = result.Value.ToList();

        if (properties.Count == 0)
            return "No properties defined in this library.";

        return string.Join("\n", properties.Select(p =>
        {
            // A property can attach to more than one node; list every attachment.
            var attached = FormatAttachedTypes(p.AttachedTypes);
            // Uses the node-free FormatRange overload, so no node's pins appear in this list; an
            // open, unpinned range shows as unresolved.
            return $"- **{p.Uri}**{FormatProvenance(p.SourceLibrary)}: {FormatRange(p)}{FormatEnumSuffix(p.EnumType)} (attached to: {attached}, {(p.IsObjectProperty ? "object" : "data")})";
        }));
    }

    [Description(
        "Get detailed information about a specific property type defined in a library's ontology.\r\n" +
        "Accepts a plain local name (scope-first: the library's own property wins over an\r\n" +
        "imported same-name one), a full URN, or a 'Library:LocalName' qualifier to reach an\r\n" +
        "imported definition directly. A local name declared in more than one imported library\r\n" +
        "returns an ambiguity error listing every candidate URN instead of guessing.")]
    private async Task<string> GetLibraryProperty(
        [Description("Library name")] string library,
        [Description("Property type local name (e.g., 'Temperature'), full URN, or 'Library:LocalName' qualifier")] string propertyName)
    {
        // The whole property list is loaded, and the match is chosen in memory by the shared
        // resolver.
        var result = await SendQuery(new GetLibraryPropertiesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var properties = result.Value.ToList();

        // Resolution follows the same rules as for nodes: absolute identifier, then
        // "Library:LocalName" qualifier, then the library's own URI, then a unique local-name
        // match.
        var resolution = ResolveLocalName(library, propertyName, properties.Select(p => (p.Uri, p.SourceLibrary)).ToList());
        if (resolution.AmbiguousCandidates is not null)
            return FormatAmbiguityError("property", propertyName, resolution.AmbiguousCandidates,
                properties.Select(p => (p.Uri, p.SourceLibrary)).ToList());
        // A resolved URI that is not in the loaded list leaves prop null and leads to the
        // not-found error.
        var prop = resolution.ResolvedUri is null ? null : properties.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

        if (prop is null)
            return $"ERROR: {Error.EntityNotFound("Property", propertyName).Message}";

        // The rendered detail includes the enum detail line when the property has an enum type.
        return RenderPropertyDetail(prop);
    }

    // The detail body rendered by GetLibraryProperty.
    private static string RenderPropertyDetail(PropertyDefinition p)
    {
        // A property can attach to more than one node.
        var attached = FormatAttachedTypes(p.AttachedTypes);

        // FormatEnumDetailLine is either empty or ends in its own newline, so the Type line
        // follows correctly in both cases.
        return $"**{p.Uri}**{FormatProvenance(p.SourceLibrary)}\n" +
               $"- Label: {p.Label ?? "none"}\n" +
               $"- Comment: {p.Comment ?? "none"}\n" +
               $"- Attached to: {attached}\n" +
               $"- Range: {FormatRange(p)}\n" +
               FormatEnumDetailLine(p.EnumType) +
               $"- Type: {(p.IsObjectProperty ? "object" : "data")} property";
    }

    [Description("List all relationships defined in a library's ontology.")]
    private async Task<string> ListLibraryRelationships(
        [Description("Library name")] string library)
    {
        // Relationship endpoints are lists, because one end can accept several node types.
        var result = await SendQuery(new GetLibraryRelationshipsQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var relationships = result.Value.ToList();

        if (relationships.Count == 0)
            return "No relationships defined in this library.";

        // Example: source [urn:x:Pump] and targets [urn:x:Motor, urn:x:Valve] render "Pump ->
        // Motor | Valve". The containment and abstract flags are added only when true.
        return string.Join("\n", relationships.Select(r =>
            $"- **{r.Uri}**{FormatProvenance(r.SourceLibrary)}: {FormatEndpoint(r.SourceEndpointMembers)} -> {FormatEndpoint(r.TargetEndpointMembers)} (type: {ExtractLocalName(r.BaseType)}{(r.IsContainment ? ", containment" : "")}{(r.IsAbstract ? ", Abstract" : "")})"));
    }

    [Description(
        "Get detailed information about a specific relationship defined in a library's ontology.\r\n" +
        "Accepts a plain local name (scope-first: the library's own relationship wins over an\r\n" +
        "imported same-name one), a full URN, or a 'Library:LocalName' qualifier to reach an\r\n" +
        "imported definition directly. A local name declared in more than one imported library\r\n" +
        "returns an ambiguity error listing every candidate URN instead of guessing.")]
    private async Task<string> GetLibraryRelationship(
        [Description("Library name")] string library,
        [Description("Relationship local name, full URN, or 'Library:LocalName' qualifier")] string relationshipName)
    {
        // Detail lookup again loads the full relationship list and filters in memory.
        var result = await SendQuery(new GetLibraryRelationshipsQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var relationships = result.Value.ToList();

        // Shares the node and property resolution path, so a local name declared by two imported
        // libraries gives an ambiguity error here too.
        var resolution = ResolveLocalName(library, relationshipName, relationships.Select(r => (r.Uri, r.SourceLibrary)).ToList());
        if (resolution.AmbiguousCandidates is not null)
            return FormatAmbiguityError("relationship", relationshipName, resolution.AmbiguousCandidates,
                relationships.Select(r => (r.Uri, r.SourceLibrary)).ToList());
        // Exact URI equality against the loaded list; no match leads to the not-found error below.
        var rel = resolution.ResolvedUri is null ? null : relationships.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

        if (rel is null)
            return $"ERROR: {Error.EntityNotFound("Relationship", relationshipName).Message}";

        // Rendering is kept out of the async method so it works on the chosen definition alone.
        return RenderRelationshipDetail(rel);
    }

    // The detail body rendered by GetLibraryRelationship.
    private static string RenderRelationshipDetail(RelationshipDefinition r)
    {
        // Edge properties are shown by local name only, joined with commas; an empty list renders
        // "none".
        var props = r.Properties.Count > 0
            ? string.Join(", ", r.Properties.Select(ExtractLocalName))
            : "none";

        // Edge-property pins render after the edge property list when any are declared.
        return $"**{r.Uri}**{FormatProvenance(r.SourceLibrary)}\n" +
               $"- Base Type: {ExtractLocalName(r.BaseType)}\n" +
               $"- Parent: {(r.Parent is null ? "none" : ExtractLocalName(r.Parent))}\n" +
               $"- Comment: {r.Comment ?? "none"}\n" +
               $"- Inverse Name: {r.InverseName ?? "none"}\n" +
               $"- Source: {FormatEndpoint(r.SourceEndpointMembers)}\n" +
               $"- Target: {FormatEndpoint(r.TargetEndpointMembers)}\n" +
               $"- Containment: {(r.IsContainment ? "yes" : "no")}\n" +
               (r.IsAbstract ? "- Abstract: true\n" : "") +
               $"- Edge Properties: {props}" +
               (TypePinRendering.DescribeRelationship(r.Uri, r.PropertyPins) is { Length: > 0 } pinsBlock
                   ? "\n" + pinsBlock.TrimEnd()
                   : "");
    }

    /// <summary>
    /// Function listing uses fully qualified query names, so no extra using directive is needed for
    /// that namespace.
    /// </summary>
    [Description("List all functions defined in a library. Returns name, return type, and parameter count for each function.")]
    private async Task<string> ListLibraryFunctions(
        [Description("Library name")] string library)
    {
        // Reads from the same branch source as every other tool.
        var result = await SendQuery(new Application.V2.Libraries.Functions.GetLibraryFunctionsQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var functions = result.Value.ToList();

        if (functions.Count == 0)
            return "No functions defined in this library.";

        // Shows local names only. A null ReturnType renders as "void", and the count is of
        // declared parameters.
        return string.Join("\n", functions.Select(f =>
            $"- **{ExtractLocalName(f.Uri)}**: {f.ReturnType ?? "void"} ({f.Parameters.Count} params)"));
    }

    [Description(
        "Get full detail for a specific function in a library: every parameter (name, type,\r\n" +
        "predicate URI, required), the output (name, type, predicate URI), the C# implementation\r\n" +
        "body, and the multi-row anchor if set. Use this before wiring a CalculatedStrategy so you\r\n" +
        "have the exact parameter predicate URIs to bind in a property strategy's arguments.")]
    private async Task<string> GetLibraryFunction(
        [Description("Library name")] string library,
        [Description("Function local name")] string functionName)
    {
        // The function is looked up by the query itself using the given name, so
        // ResolveLocalName's scope-first and ambiguity handling do not apply here.
        var result = await SendQuery(new Application.V2.Libraries.Functions.GetLibraryFunctionQuery(library, ResolveBranch(), functionName));

        // A missing function comes back through the query's error message, not EntityNotFound in
        // this method.
        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        // The detailed layout (parameters, output, body, anchor) is produced by
        // FunctionToolSupport, not by helpers in this class.
        return FunctionToolSupport.RenderFunctionDetail(result.Value);
    }

    /// <summary>
    /// Returns the entire library ontology as a JSON export payload.
    /// </summary>
    [Description(
        "Export a complete library as a structured JSON payload ready to pipe into a conversion script.\r\n" +
        "Returns a single JSON object with 'library', 'nodes', 'properties', and 'relationships' arrays\r\n" +
        "using the exact field names and xsd: range prefixes expected by export scripts (generate.py).\r\n" +
        "Use this instead of ListLibraryNodes + ListLibraryProperties + ListLibraryRelationships when\r\n" +
        "invoking a skill that calls ExecuteScript — pass the output directly as the stdin argument.")]
    private async Task<string> GetLibraryExportJson(
        [Description("Library name")] string library,
        [Description("Optional OPC UA or custom namespace URI to embed in the export (used by CESMII export)")] string? namespaceUri = null)
    {
        // The branch is read once and reused, so all three queries read the same branch even if
        // the context changes between awaits.
        var branch = ResolveBranch();

        // The queries run one after another; the first failure returns only that error and skips
        // the rest.
        var nodesResult = await SendQuery(new GetLibraryNodesQuery(library, branch));
        if (!nodesResult.IsSuccess) return $"ERROR: {nodesResult.Error.Message}";

        var propsResult = await SendQuery(new GetLibraryPropertiesQuery(library, branch));
        if (!propsResult.IsSuccess) return $"ERROR: {propsResult.Error.Message}";

        var relsResult = await SendQuery(new GetLibraryRelationshipsQuery(library, branch));
        if (!relsResult.IsSuccess) return $"ERROR: {relsResult.Error.Message}";

        // Anonymous-type member names become the JSON field names as written. Label falls back to
        // the local name, and a blank comment or parent becomes null, so the serializer leaves it
        // out.
        var nodes = nodesResult.Value.Select(n => new
        {
            name = ExtractLocalName(n.Uri),
            label = n.Label ?? ExtractLocalName(n.Uri),
            comment = string.IsNullOrWhiteSpace(n.Comment) ? null : n.Comment,
            parentType = string.IsNullOrWhiteSpace(n.ParentType) ? null : ExtractLocalName(n.ParentType),
        });

        // Attachments are local names only, and the range is forced into an xsd: form by
        // NormalizeRange, whatever the stored form.
        var properties = propsResult.Value.Select(p => new
        {
            name = ExtractLocalName(p.Uri),
            label = p.Label ?? ExtractLocalName(p.Uri),
            comment = string.IsNullOrWhiteSpace(p.Comment) ? null : p.Comment,
            attachments = p.AttachedTypes.Select(ExtractLocalName).ToArray(),
            range = NormalizeRange(p.Range),
        });

        // Example: a non-containment relationship urn:x:feeds from Pump to Motor gives the
        // statement "Pump feeds Motor"; with containment it gives "Pump contains Motor" and type
        // "contains".
        var relationships = relsResult.Value.Select(r => new
        {
            name = ExtractLocalName(r.Uri),
            source = FormatEndpoint(r.SourceEndpointMembers),
            target = FormatEndpoint(r.TargetEndpointMembers),
            type = DeriveExportRelationshipType(r),
            statement = r.IsContainment
                ? $"{FormatEndpoint(r.SourceEndpointMembers)} contains {FormatEndpoint(r.TargetEndpointMembers)}"
                : $"{FormatEndpoint(r.SourceEndpointMembers)} {ExtractLocalName(r.Uri)} {FormatEndpoint(r.TargetEndpointMembers)}",
        });

        // The library name is echoed back as given. A null namespaceUri is dropped from the output
        // by the ignore-null setting.
        var payload = new
        {
            library,
            namespaceUri,
            nodes,
            properties,
            relationships,
        };

        // Options are built per call. WhenWritingNull removes every null field, including the
        // optional comment, parentType and namespaceUri, instead of writing them as null.
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        });
    }

    [Description(
        "List all Data Types (compound value classes) defined in a library. A Data Type groups\r\n" +
        "existing first-class Properties into a named, reusable compound shape (e.g. 'TVQ' =\r\n" +
        "Timestamp+Value+Quality) shared across every domain that imports the library. Another\r\n" +
        "Property's range can reference a Data Type by its local name to give that Property a\r\n" +
        "compound value — see the 'range' parameter on DefineLibraryProperties. Returns the full\r\n" +
        "URN, declaring library (when imported from a dependency), and field list for each.")]
    private async Task<string> ListLibraryDataTypes(
        [Description("Library name")] string library)
    {
        // Data types can include ones imported from dependencies, marked through FormatProvenance.
        var result = await SendQuery(new Atlas.Application.V2.Libraries.DataTypes.GetLibraryDataTypesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var dataTypes = result.Value.ToList();

        if (dataTypes.Count == 0)
            return "No data types defined in this library.";

        // Example: a type with fields Timestamp, Value, Quality renders "3 fields: Timestamp,
        // Value, Quality"; exactly one field uses the singular "field".
        return string.Join("\n", dataTypes.Select(d =>
            $"- **{d.Uri}**{FormatProvenance(d.SourceLibrary)} (Kind: Data Type, {d.Fields.Count} field{(d.Fields.Count == 1 ? "" : "s")}: {string.Join(", ", d.Fields.Select(f => f.Name))})"));
    }

    [Description(
        "Get detailed information about a specific library Data Type, including its ordered\r\n" +
        "field list and each field's resolved type (an xsd: datatype or another Data Type's\r\n" +
        "local name). Accepts a plain local name (scope-first: this library's own Data Type\r\n" +
        "wins over an imported same-name one), a full URN, or a 'Library:LocalName' qualifier\r\n" +
        "to reach a definition imported from a dependency directly. A local name declared in\r\n" +
        "more than one imported library returns an ambiguity error listing every candidate URN\r\n" +
        "instead of guessing.")]
    private async Task<string> GetLibraryDataType(
        [Description("Library name")] string library,
        [Description("Data Type local name (e.g., 'TVQ'), full URN, or 'Library:LocalName' qualifier")] string dataTypeName)
    {
        // Same load-then-resolve pattern as the other detail tools, applied to data types.
        var result = await SendQuery(new Atlas.Application.V2.Libraries.DataTypes.GetLibraryDataTypesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var dataTypes = result.Value.ToList();

        // Data types use the same scope-first resolution and ambiguity rules as nodes and
        // properties.
        var resolution = ResolveLocalName(library, dataTypeName, dataTypes.Select(d => (d.Uri, d.SourceLibrary)).ToList());
        if (resolution.AmbiguousCandidates is not null)
            return FormatAmbiguityError("Data Type", dataTypeName, resolution.AmbiguousCandidates,
                dataTypes.Select(d => (d.Uri, d.SourceLibrary)).ToList());
        // The lookup compares URIs exactly; a resolved URI absent from the list becomes not-found.
        var dataType = resolution.ResolvedUri is null ? null : dataTypes.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

        if (dataType is null)
            return $"ERROR: {Error.EntityNotFound("DataType", dataTypeName).Message}";

        // Fields keep their declared order; each type is shown as "xsd:..." for a schema datatype
        // or as a nested Data Type's local name.
        var fieldLines = dataType.Fields.Select(f => $"  - {f.Name}: {FormatFieldType(f.TypeUri)}");

        // The kind is always "Data Type" here because this query returns only data types.
        return $"**{dataType.Uri}**{FormatProvenance(dataType.SourceLibrary)}\n" +
               $"- Kind: Data Type\n" +
               $"- Fields (in order):\n{string.Join("\n", fieldLines)}";
    }

    [Description(
        "List all Enumeration Types (code lists) defined in a library. An Enumeration Type is a\r\n" +
        "named, reusable closed set of key→label pairs: the KEY is what flows on the wire (a PLC\r\n" +
        "integer, a boolean flag, a string status code) and the LABEL is what a human reads. Defined\r\n" +
        "in a library it is shared by every domain that imports it, which is the usual case for a\r\n" +
        "code list. A Property picks one up via the 'enumType' parameter on DefineLibraryProperties\r\n" +
        "/ DefineOntologyProperties, which types that property's values by the code list WITHOUT\r\n" +
        "changing its wire type.\r\n" +
        "\r\n" +
        "Returns each enum's full URN, declaring library (when imported from a dependency), declared\r\n" +
        "KEY TYPE and member count. The key type is the filter that matters when choosing an enum\r\n" +
        "for a property: the property's range must equal it.")]
    private async Task<string> ListLibraryEnumTypes(
        [Description("Library name")] string library)
    {
        // Enumeration types come from their own query, separate from node listings.
        var result = await SendQuery(new Atlas.Application.V2.Libraries.EnumTypes.GetLibraryEnumTypesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var enumTypes = result.Value.ToList();

        if (enumTypes.Count == 0)
            return "No enumeration types defined in this library.";

        // The key type is shown in xsd: form when it is a schema datatype; the member count takes
        // the singular form for exactly one.
        return string.Join("\n", enumTypes.Select(e =>
            $"- **{e.Uri}**{FormatProvenance(e.SourceLibrary)} (Kind: Enumeration Type, " +
            $"Key type: {FormatFieldType(e.KeyType)}, {e.Members.Count} member{(e.Members.Count == 1 ? "" : "s")})"));
    }

    [Description(
        "Get detailed information about a specific library Enumeration Type, including its declared\r\n" +
        "key type and its full member list IN ORDER, with each member's three facets: the wire KEY,\r\n" +
        "the code-safe NAME (what a function body types, e.g. StatusEnum.Cleaning) and the display\r\n" +
        "LABEL. Accepts a plain local name (scope-first: this library's own enum wins over one\r\n" +
        "imported from a dependency), a full URN, or a 'Library:LocalName' qualifier. A local name\r\n" +
        "declared in more than one imported library returns an ambiguity error listing every\r\n" +
        "candidate URN instead of guessing.\r\n" +
        "\r\n" +
        "Call this before UpdateLibraryEnumTypes: that tool takes a FULL REPLACEMENT member roster,\r\n" +
        "so this is where you get the current list to modify.")]
    private async Task<string> GetLibraryEnumType(
        [Description("Library name")] string library,
        [Description("Enumeration Type local name (e.g., 'StatusEnum'), full URN, or 'Library:LocalName' qualifier")] string enumTypeName)
    {
        // The full enum list is loaded so scope-first resolution can see imported enums as well.
        var result = await SendQuery(new Atlas.Application.V2.Libraries.EnumTypes.GetLibraryEnumTypesQuery(library, ResolveBranch()));

        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var enumTypes = result.Value.ToList();

        // Same resolution rules as the other detail tools; duplicate local names across
        // dependencies give an ambiguity error.
        var resolution = ResolveLocalName(library, enumTypeName, enumTypes.Select(e => (e.Uri, e.SourceLibrary)).ToList());
        if (resolution.AmbiguousCandidates is not null)
            return FormatAmbiguityError("Enumeration Type", enumTypeName, resolution.AmbiguousCandidates,
                enumTypes.Select(e => (e.Uri, e.SourceLibrary)).ToList());
        // Exact URI match against the loaded list; no match leads to the not-found error.
        var enumType = resolution.ResolvedUri is null ? null : enumTypes.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

        if (enumType is null)
            return $"ERROR: {Error.EntityNotFound("EnumType", enumTypeName).Message}";

        // An enum with no members gets a placeholder line instead of an empty section; otherwise
        // members keep their declared order, and a missing label shows "none".
        var memberLines = enumType.Members.Count == 0
            ? "  (none — declared, no members yet)"
            : string.Join("\n", enumType.Members.Select(m => $"  - key: {m.Key} | name: {m.Name} | label: {m.Label ?? "none"}"));

        // Key type, label and comment are shown alongside the member roster so one call gives
        // everything needed to edit it.
        return $"**{enumType.Uri}**{FormatProvenance(enumType.SourceLibrary)}\n" +
               $"- Kind: Enumeration Type\n" +
               $"- Label: {enumType.Label ?? "none"}\n" +
               $"- Comment: {enumType.Comment ?? "none"}\n" +
               $"- Key type: {FormatFieldType(enumType.KeyType)}\n" +
               $"- Members (in order):\n{memberLines}";
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Every tool call goes through here. The scope is created per query, and with "using var" it
    /// is disposed only after the awaited send completes.
    /// </summary>
    private async Task<Result<TValue>> SendQuery<TValue>(IRequest<Result<TValue>> query)
    {
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        return await sender.Send(query);
    }

    /// <summary>
    /// Branch resolution is delegated entirely to AgentBranchScope; this method adds no fallback.
    /// </summary>
    private string ResolveBranch()
    {
        return AgentBranchScope.RequireBranch(_executionContext);
    }

    /// <summary>
    /// Returns the text after the last colon: "urn:a:b:Pump" gives "Pump"; a string with no colon
    /// comes back whole; null or empty gives "none".
    /// </summary>
    private static string ExtractLocalName(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return "none";
        var lastColon = uri.LastIndexOf(':');
        return lastColon >= 0 ? uri[(lastColon + 1)..] : uri;
    }

    /// <summary>
    /// An empty list renders "none"; otherwise local names are joined with ", ".
    /// </summary>
    private static string FormatAttachedTypes(IReadOnlyList<string> attachedTypes)
    {
        if (attachedTypes.Count is 0)
            return "none";

        return string.Join(", ", attachedTypes.Select(ExtractLocalName));
    }

    /// <summary>
    /// Endpoint members are joined with " | " to show alternatives; an empty endpoint renders
    /// "none".
    /// </summary>
    private static string FormatEndpoint(IReadOnlyList<string> endpointMembers)
    {
        if (endpointMembers.Count is 0)
            return "none";

        return string.Join(" | ", endpointMembers.Select(ExtractLocalName));
    }

    /// <summary>
    /// Example: a type URI ending "XMLSchema#double" becomes "xsd:double", matched
    /// case-insensitively; any other URI falls back to its local name.
    /// </summary>
    private static string FormatFieldType(string typeUri)
    {
        // A Data Type's wire-level xsd: datatype vs. a nested Data Type's URI.
        var xsdIndex = typeUri.IndexOf("XMLSchema#", StringComparison.OrdinalIgnoreCase);
        return xsdIndex >= 0
            ? "xsd:" + typeUri[(xsdIndex + "XMLSchema#".Length)..]
            : ExtractLocalName(typeUri);
    }

    /// <summary>
    /// Renders the declaring-library provenance annotation — appended only for
    /// entities imported from a dependency, so local entities stay unchanged in the output.
    /// </summary>
    private static string FormatProvenance(string? sourceLibrary) =>
        sourceLibrary is null ? "" : $" (from {sourceLibrary})";

    /// <summary>Human-readable rendering of a node's structural Kind — Entity, Data Type, or Enum.</summary>
    private static string FormatKind(NodeKind kind) => kind switch
    {
        NodeKind.DataType => "Data Type",
        NodeKind.Enum => "Enumeration Type",
        _ => "Entity",
    };

    /// <summary>
    /// Scope-first local-name resolution for the per-library detail tools:
    /// a plain local name resolves to the library's OWN entity first, falling back to the
    /// single candidate with that local name. A name that matches none stays unresolved;
    /// a name matching MORE THAN ONE yields the candidate list rather than a guess. An
    /// explicit "Library:LocalName" qualifier, a full URN, or an absolute IRI bypasses
    /// scope-first search entirely and resolves directly.
    /// </summary>
    private static NameResolution ResolveLocalName(
        string scope,
        string requestedName,
        IReadOnlyList<(string Uri, string? SourceLibrary)> candidates)
    {
        // Absolute identifiers pass through as given and are not checked against candidates here;
        // the caller's list lookup decides whether they exist.
        if (requestedName.StartsWith("urn:", StringComparison.Ordinal)
            || requestedName.StartsWith("http://", StringComparison.Ordinal)
            || requestedName.StartsWith("https://", StringComparison.Ordinal))
        {
            // No ambiguity list is set, because an absolute identifier names exactly one entity.
            return new NameResolution(requestedName, null);
        }

        // Only a colon after at least one character counts as a qualifier; a leading colon falls
        // through to scoped search.
        var colonIndex = requestedName.IndexOf(':');
        if (colonIndex > 0)
        {
            // Example: "Base:Equipment" splits into qualifier "Base" and suffix "Equipment", which
            // UrnHelper combines into the target URI.
            var qualifier = requestedName[..colonIndex];
            var suffix = requestedName[(colonIndex + 1)..];
            return new NameResolution(UrnHelper.BuildUri(qualifier, suffix), null);
        }

        // Scope-first: if the library's own URI for this name exists among the candidates, it wins
        // over any same-named imported entry.
        var scopedUri = UrnHelper.BuildUri(scope, requestedName);
        if (candidates.Any(c => c.Uri == scopedUri))
            return new NameResolution(scopedUri, null);

        // Distinct keeps a URI listed twice from being counted as two candidates, which would
        // trigger a false ambiguity.
        var matches = candidates
            .Where(c => ExtractLocalName(c.Uri) == requestedName)
            .Select(c => c.Uri)
            .Distinct()
            .ToList();

        // Zero matches leaves both fields null (not found); one match resolves; two or more return
        // the list, so nothing is guessed.
        return matches.Count switch
        {
            0 => new NameResolution(null, null),
            1 => new NameResolution(matches[0], null),
            _ => new NameResolution(null, matches),
        };
    }

    /// <summary>
    /// Renders the ambiguity error for a local name that matched more than one entity across
    /// the library and its dependencies — never silently picks one, and names each candidate URN
    /// (with its declaring library when imported) so the agent can re-ask with a disambiguator.
    /// </summary>
    private static string FormatAmbiguityError(
        string kind,
        string requestedName,
        IReadOnlyList<string> candidateUris,
        IReadOnlyList<(string Uri, string? SourceLibrary)> allEntities)
    {
        // Grouping first prevents ToDictionary from throwing on a repeated URI; the first entry's
        // source library is used.
        var provenanceByUri = allEntities
            .GroupBy(e => e.Uri)
            .ToDictionary(g => g.Key, g => g.First().SourceLibrary);

        // A candidate with no source library is local and gets no "(from ...)" suffix.
        var candidateLines = candidateUris.Select(uri =>
            $"  - {uri}{FormatProvenance(provenanceByUri.GetValueOrDefault(uri))}");

        // The count and kind word come from the caller, so the message reads, for example, "2 node
        // types declare that local name".
        return
            $"ERROR: '{requestedName}' is ambiguous - {candidateUris.Count} {kind} types declare that " +
            $"local name across imported libraries:\n{string.Join("\n", candidateLines)}\n" +
            $"Use one of the full URNs above (or a 'Library:LocalName' qualifier) to select one.";
    }

    /// <summary>
    /// Only properties with open leaves get node pins added. The base is rendered from a copy with
    /// OpenLeaves cleared, so the "Defer, unresolved" text is replaced by this node's own pin
    /// description.
    /// </summary>
    private static string FormatRange(NodeDefinition n, PropertyDefinition p)
    {
        // The node's own pins render after the base range, so the same property shows each
        // node's own roster.
        if (p.OpenLeaves is { Count: > 0 })
            return FormatRange(p with { OpenLeaves = null }) + TypePinRendering.Describe(n.Uri, n.PropertyPins, p);
        // Without open leaves, the node makes no difference to the rendering.
        return FormatRange(p);
    }

    /// <summary>
    /// Checks run in priority order: a non-empty Range is returned as is, then a compound range,
    /// then a union, and otherwise "unknown".
    /// </summary>
    private static string FormatRange(PropertyDefinition p)
    {
        if (!string.IsNullOrEmpty(p.Range))
            return p.Range;

        // Example: a leaf with Path "Value" and members [urn:x:A, urn:x:B] gives "Value is one of
        // A | B"; an empty path gives "one of: A | B".
        var deferSuffix = p.OpenLeaves is { Count: > 0 }
            ? " — Defer, unresolved (" + string.Join("; ",
                p.OpenLeaves.Select(l => l.Path.Length > 0 ? $"{l.Path} is one of {string.Join(" | ", l.Members.Select(ExtractLocalName))}" : $"one of: {string.Join(" | ", l.Members.Select(ExtractLocalName))}")) +
              "); a type using it cannot compile until it is pinned"
            : "";

        // The defer suffix is appended only on this compound branch; the union branch builds its
        // own unresolved wording.
        if (p.CompoundRange is not null)
        {
            // Example: an override Value mapped to urn:x:Double renders " (overrides:
            // Value=Double)".
            var overrides = p.CompoundRange.FieldTypeOverrides.Count > 0
                ? " (overrides: " + string.Join(", ", p.CompoundRange.FieldTypeOverrides.Select(kv => $"{kv.Key}={ExtractLocalName(kv.Value)}")) + ")"
                : "";
            // Enum overrides may be null, so the pattern match covers both null and empty.
            var enumOverrides = p.CompoundRange.FieldEnumOverrides is { Count: > 0 } fe
                ? " (enums: " + string.Join(", ", fe.Select(kv => $"{kv.Key}={ExtractLocalName(kv.Value)}")) + ")"
                : "";
            // Example result: "compound: TVQ (overrides: Value=Double)" with any enum and defer
            // parts after it.
            return $"compound: {ExtractLocalName(p.CompoundRange.BaseCompoundUri)}{overrides}{enumOverrides}{deferSuffix}";
        }

        // A union lists its alternatives by local name, separated by " | ".
        if (p.UnionMembers is { Count: > 0 })
        {
            var members = "one of: " + string.Join(" | ", p.UnionMembers.Select(ExtractLocalName));
            // With open leaves, the union is marked unresolved instead of being shown as a plain
            // choice.
            return p.OpenLeaves is { Count: > 0 }
                ? $"Defer, unresolved ({members}); a type using it cannot compile until it is pinned"
                : members;
        }

        // Reached when there is no range, no compound range and no union members.
        return "unknown";
    }

    /// <summary>
    /// Annotates a rendered range line with its enum body — silent for a non-enum property so
    /// every existing property renders unchanged.
    /// </summary>
    private static string FormatEnumSuffix(string? enumTypeUri) =>
        enumTypeUri is null ? "" : $" [enum: {ExtractLocalName(enumTypeUri)}]";

    /// <summary>
    /// The detail-view counterpart of FormatEnumSuffix. It ends in a newline so it can sit between
    /// other detail lines, or it adds nothing when there is no enum.
    /// </summary>
    private static string FormatEnumDetailLine(string? enumTypeUri) =>
        enumTypeUri is null
            ? ""
            : $"- Enum: {ExtractLocalName(enumTypeUri)} (wire values are this enum's member KEYS, " +
              $"never its label/name — GetLibraryEnumType shows the roster)\n";

    /// <summary>
    /// Containment overrides the base type. Otherwise the local name loses a trailing "Base" and is
    /// lowercased: "urn:x:FeedsBase" gives "feeds", and a bare "Base" leaves nothing, so it falls
    /// back to "relationship".
    /// </summary>
    private static string DeriveExportRelationshipType(RelationshipDefinition r)
    {
        if (r.IsContainment)
            return "contains";

        var baseName = ExtractLocalName(r.BaseType);
        if (baseName.EndsWith("Base", StringComparison.Ordinal))
            baseName = baseName[..^"Base".Length];

        return baseName.Length > 0 ? baseName.ToLowerInvariant() : "relationship";
    }

    /// <summary>
    /// A blank range defaults to xsd:string. A value that already starts with xsd: only has its
    /// prefix lowercased. An embedded "xsd:" is cut from that point, so "urn:a:xsd:double" becomes
    /// "xsd:double".
    /// </summary>
    private static string NormalizeRange(string range)
    {
        // Null, empty or whitespace ranges all default to "xsd:string".
        if (string.IsNullOrWhiteSpace(range))
            return "xsd:string";

        // Already xsd: prefixed
        if (range.StartsWith("xsd:", StringComparison.OrdinalIgnoreCase))
            return "xsd:" + range["xsd:".Length..];

        // Strip URN prefix and check for xsd type name
        var xsdIndex = range.IndexOf("xsd:", StringComparison.OrdinalIgnoreCase);
        // The prefix match is case-insensitive, so "XSD:Int" becomes "xsd:Int" with the rest of
        // the name left as written.
        if (xsdIndex >= 0)
            return "xsd:" + range[(xsdIndex + "xsd:".Length)..];

        // Plain short name — map to xsd:
        return range.ToLowerInvariant() switch
        {
            "boolean" => "xsd:boolean",
            "integer" or "int" => "xsd:integer",
            "double" or "float" => "xsd:double",
            "string" => "xsd:string",
            "datetime" => "xsd:dateTime",
            _ => "xsd:string",
        };
    }

    /// <summary>
    /// Outcome of resolving a local name against a set of candidate URNs: a single resolved
    /// URN, or a non-null list of candidate URNs when the name matched more than one entity
    /// with no disambiguator (the caller renders an ambiguity error instead of one).
    /// </summary>
    private readonly record struct NameResolution(
        string? ResolvedUri,
        IReadOnlyList<string>? AmbiguousCandidates);

    #endregion
}
