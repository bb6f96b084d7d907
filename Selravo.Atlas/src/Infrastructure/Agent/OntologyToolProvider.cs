/*
 * Gives an agent twelve read-only tools for browsing a domain's ontology: node types, properties,
 * relationships, data types, enumeration types and functions. Each tool sends a MediatR query for
 * the domain and the branch taken from the agent execution context, then turns the Result into
 * markdown-like text. Query failures come back as strings starting with "ERROR:" instead of being
 * thrown. The detail tools for nodes, properties, relationships, data types and enum types load
 * the whole domain list and pick the entry with ResolveLocalName, which accepts a full URI, a
 * 'Library:LocalName' qualifier or a plain local name. The detail tool for functions instead asks
 * for one function by name, and shared helpers shorten URIs to their local names.
 */
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Application.V2.Domains.Nodes;
using Selravo.Atlas.Application.V2.Domains.Properties;
using Selravo.Atlas.Application.V2.Domains.Relationships;
using Selravo.Atlas.Application.V2.Domains.Functions;
using Selravo.Atlas.Application.V2.Domains.DataTypes;
using Selravo.Atlas.Application.V2.Domains.EnumTypes;
using Selravo.Core.Agent.Abstractions;
using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Provides read-only LLM tools for agents to explore the ontology:
/// node types, properties, relationships, functions, data types, and enum types.
/// </summary>
public class OntologyToolProvider : IToolProvider
{
	/// <summary>
	/// Used by SendQuery to open a fresh DI scope for each query, so scoped services such as
	/// ISender are created and disposed per tool call instead of being held by this provider.
	/// </summary>
	private readonly IServiceScopeFactory _scopeFactory;
	/// <summary>
	/// Read on every tool call through ResolveBranch, so the branch is whatever the context holds
	/// at call time, not at construction.
	/// </summary>
	private readonly IAgentExecutionContext _executionContext;

	public OntologyToolProvider(IServiceScopeFactory scopeFactory, IAgentExecutionContext executionContext)
	{
		_scopeFactory = scopeFactory;
		_executionContext = executionContext;
	}

	public string Name => "OntologyToolProvider";

	/// <summary>
	/// Lazily yields a new AIFunction wrapper for each method on every enumeration.
	/// AIFunctionFactory builds each tool's schema from the Description attributes on the method
	/// and its parameters, and nameof keeps each tool name equal to its method name, which other
	/// descriptions refer to (for example GetOntologyEnumType in FormatEnumDetailLine).
	/// </summary>
	public IEnumerable<AITool> GetTools()
	{
		yield return AIFunctionFactory.Create(ListOntologyNodes, nameof(ListOntologyNodes));
		yield return AIFunctionFactory.Create(GetOntologyNode, nameof(GetOntologyNode));
		yield return AIFunctionFactory.Create(ListOntologyProperties, nameof(ListOntologyProperties));
		yield return AIFunctionFactory.Create(GetOntologyProperty, nameof(GetOntologyProperty));
		yield return AIFunctionFactory.Create(ListOntologyRelationships, nameof(ListOntologyRelationships));
		yield return AIFunctionFactory.Create(GetOntologyRelationship, nameof(GetOntologyRelationship));
		yield return AIFunctionFactory.Create(ListOntologyDataTypes, nameof(ListOntologyDataTypes));
		yield return AIFunctionFactory.Create(GetOntologyDataType, nameof(GetOntologyDataType));
		yield return AIFunctionFactory.Create(ListOntologyEnumTypes, nameof(ListOntologyEnumTypes));
		yield return AIFunctionFactory.Create(GetOntologyEnumType, nameof(GetOntologyEnumType));
		yield return AIFunctionFactory.Create(ListOntologyFunctions, nameof(ListOntologyFunctions));
		yield return AIFunctionFactory.Create(GetOntologyFunction, nameof(GetOntologyFunction));
	}

	[Description("List all node types (classes) defined in a domain's ontology. Returns name, label, parent type, and property count for each node.")]
	private async Task<string> ListOntologyNodes(
		[Description("Domain name")] string domain)
	{
		// Queries all node definitions visible in the domain on the current branch.
		var result = await SendQuery<IEnumerable<NodeDefinition>>(
			new GetDomainNodesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		// Materialised once so the empty check and the Select below do not enumerate the query
		// result twice.
		var nodes = result.Value.ToList();
		if (nodes.Count == 0)
			return "No node types defined in this domain.";

		// One bullet per node. A null or empty ParentType prints "none" through ExtractLocalName,
		// and ", Abstract" is added only for abstract nodes.
		return string.Join("\n", nodes.Select(n =>
			$"- **{n.Uri}**{FormatProvenance(n.SourceLibrary)} (Kind: {FormatKind(n.Kind)}, Label: {n.Label ?? "none"}, Parent: {ExtractLocalName(n.ParentType)}, Properties: {n.Properties.Count()}{(n.IsAbstract ? ", Abstract" : "")})"));
	}

	[Description("Get detailed information about a specific node type including all its properties.\r\nAccepts a plain local name (scope-first: the domain's own node wins over an imported\r\nsame-name one), a full URN, or a 'Library:LocalName' qualifier to reach an imported\r\ndefinition directly. A local name declared in more than one imported library returns\r\nan ambiguity error listing every candidate URN instead of guessing.")]
	private async Task<string> GetOntologyNode(
		[Description("Domain name")] string domain,
		[Description("Node type local name (e.g., 'CoolingTower'), full URN, or 'Library:LocalName' qualifier")] string nodeName)
	{
		// Loads the full node list instead of a single lookup so that ResolveLocalName can see the
		// domain's own nodes and the imported ones together.
		var result = await SendQuery<IEnumerable<NodeDefinition>>(
			new GetDomainNodesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var nodes = result.Value.ToList();
		// Candidates are (URI, source library) pairs, and the same projection is passed to
		// FormatAmbiguityError so the error can show where each candidate comes from.
		var resolution = ResolveLocalName(domain, nodeName, nodes.Select(n => (n.Uri, n.SourceLibrary)).ToList());
		// An ambiguous plain name returns here, before any lookup, listing every matching URN.
		if (resolution.AmbiguousCandidates is not null)
			return FormatAmbiguityError("node", nodeName, resolution.AmbiguousCandidates,
				nodes.Select(n => (n.Uri, n.SourceLibrary)).ToList());

		// ResolveLocalName passes full URIs and built qualifier URNs through unchecked, so this
		// match against the loaded list is what confirms that such an entry exists. A null
		// ResolvedUri means no plain-name match at all.
		var node = resolution.ResolvedUri is null
			? null
			: nodes.FirstOrDefault(n => n.Uri == resolution.ResolvedUri);

		// The not-found message uses the name the caller typed, not the resolved URI.
		if (node is null)
			return $"ERROR: {Error.EntityNotFound("Node", nodeName).Message}";

		return RenderNodeDetail(node);
	}

	private static string RenderNodeDetail(NodeDefinition n)
	{
		// Uses the node-aware FormatRange overload, so properties with Defer open leaves also show
		// this node's pin line for them.
		var props = n.Properties.Select(p =>
			$"  - {p.Uri}{FormatProvenance(p.SourceLibrary)}: {FormatRange(n, p)}{FormatEnumSuffix(p.EnumType)} ({(p.IsObjectProperty ? "object" : "data")} property)");

		// The Abstract line appears only for abstract nodes. The Properties header is always
		// written, even when the list under it is empty.
		return $"**{n.Uri}**{FormatProvenance(n.SourceLibrary)}\n" +
			   $"- Kind: {FormatKind(n.Kind)}\n" +
			   $"- Label: {n.Label ?? "none"}\n" +
			   $"- Comment: {n.Comment ?? "none"}\n" +
			   $"- Parent: {ExtractLocalName(n.ParentType)}\n" +
			   (n.IsAbstract ? "- Abstract: true\n" : "") +
			   $"- Properties:\n{string.Join("\n", props)}";
	}

	[Description("List all properties defined in a domain's ontology.")]
	private async Task<string> ListOntologyProperties(
		[Description("Domain name")] string domain)
	{
		// Same query pattern as the node tools, but for property definitions.
		var result = await SendQuery<IEnumerable<PropertyDefinition>>(
			new GetDomainPropertiesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var props = result.Value.ToList();
		if (props.Count == 0)
			return "No properties defined in this domain.";

		// Uses the node-free FormatRange, so open leaves show as a Defer-unresolved note with no
		// pin line. Attached types and the enum suffix are shortened to local names.
		return string.Join("\n", props.Select(p =>
			$"- **{p.Uri}**{FormatProvenance(p.SourceLibrary)}: {FormatRange(p)}{FormatEnumSuffix(p.EnumType)} (attached to: {FormatAttachedTypes(p.AttachedTypes)}, {(p.IsObjectProperty ? "object" : "data")})"));
	}

	[Description("Get detailed information about a specific property type defined in a domain's ontology.\r\nAccepts a plain local name (scope-first: the domain's own property wins over an imported\r\nsame-name one), a full URN, or a 'Library:LocalName' qualifier to reach an imported\r\ndefinition directly. A local name declared in more than one imported library returns\r\nan ambiguity error listing every candidate URN instead of guessing.")]
	private async Task<string> GetOntologyProperty(
		[Description("Domain name")] string domain,
		[Description("Property type local name (e.g., 'Temperature'), full URN, or 'Library:LocalName' qualifier")] string propertyName)
	{
		var result = await SendQuery<IEnumerable<PropertyDefinition>>(
			new GetDomainPropertiesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var props = result.Value.ToList();
		var resolution = ResolveLocalName(domain, propertyName, props.Select(p => (p.Uri, p.SourceLibrary)).ToList());
		if (resolution.AmbiguousCandidates is not null)
			return FormatAmbiguityError("property", propertyName, resolution.AmbiguousCandidates,
				props.Select(p => (p.Uri, p.SourceLibrary)).ToList());

		var prop = resolution.ResolvedUri is null
			? null
			: props.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

		if (prop is null)
			return $"ERROR: {Error.EntityNotFound("Property", propertyName).Message}";

		return RenderPropertyDetail(prop);
	}

	private static string RenderPropertyDetail(PropertyDefinition p)
    {
        // FormatEnumDetailLine adds its own trailing newline or nothing, so the Enum line appears
        // only for enum-typed properties. The Type line comes last, with no newline.
        return $"**{p.Uri}**{FormatProvenance(p.SourceLibrary)}\n" + $"- Label: {p.Label ?? "none"}\n" + $"- Comment: {p.Comment ?? "none"}\n" + $"- Attached to: {FormatAttachedTypes(p.AttachedTypes)}\n" + $"- Range: {FormatRange(p)}\n" + FormatEnumDetailLine(p.EnumType) + "- Type: " + (p.IsObjectProperty ? "object" : "data") + " property";
    }

	[Description("List all relationships defined in a domain's ontology.")]
	private async Task<string> ListOntologyRelationships(
		[Description("Domain name")] string domain)
	{
		var result = await SendQuery<IEnumerable<RelationshipDefinition>>(
			new GetDomainRelationshipsQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var rels = result.Value.ToList();
		if (rels.Count == 0)
			return "No relationships defined in this domain.";

		// Source and target endpoints list every member joined with " | ". The containment and
		// abstract flags are added only when true.
		return string.Join("\n", rels.Select(r =>
			$"- **{r.Uri}**{FormatProvenance(r.SourceLibrary)}: {FormatEndpoint(r.SourceEndpointMembers)} -> {FormatEndpoint(r.TargetEndpointMembers)} (type: {ExtractLocalName(r.BaseType)}{(r.IsContainment ? ", containment" : "")}{(r.IsAbstract ? ", Abstract" : "")})"));
	}

	[Description("Get detailed information about a specific relationship. Accepts a plain local name\r\n(scope-first: the domain's own relationship wins over an imported same-name one), a\r\nfull URN, or a 'Library:LocalName' qualifier to reach an imported definition directly.\r\nA local name declared in more than one imported library returns an ambiguity error\r\nlisting every candidate URN instead of guessing.")]
	private async Task<string> GetOntologyRelationship(
		[Description("Domain name")] string domain,
		[Description("Relationship local name, full URN, or 'Library:LocalName' qualifier")] string relationshipName)
	{
		var result = await SendQuery<IEnumerable<RelationshipDefinition>>(
			new GetDomainRelationshipsQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var rels = result.Value.ToList();
		var resolution = ResolveLocalName(domain, relationshipName, rels.Select(r => (r.Uri, r.SourceLibrary)).ToList());
		if (resolution.AmbiguousCandidates is not null)
			return FormatAmbiguityError("relationship", relationshipName, resolution.AmbiguousCandidates,
				rels.Select(r => (r.Uri, r.SourceLibrary)).ToList());

		var rel = resolution.ResolvedUri is null
			? null
			: rels.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

		if (rel is null)
			return $"ERROR: {Error.EntityNotFound("Relationship", relationshipName).Message}";

		return RenderRelationshipDetail(rel);
	}

	private static string RenderRelationshipDetail(RelationshipDefinition r)
    {
        // Edge properties are listed by local name, or "none" when the relationship carries none.
        var propertyNames = r.Properties.Count > 0 ? string.Join(", ", r.Properties.Select(ExtractLocalName)) : "none";
        // The pin section is added only when DescribeRelationship returns a non-empty string, and
        // TrimEnd removes its trailing whitespace so the text ends on its last line. A null Parent
        // prints "none".
        return $"**{r.Uri}**{FormatProvenance(r.SourceLibrary)}\n" + $"- Base Type: {ExtractLocalName(r.BaseType)}\n" + $"- Parent: {(r.Parent == null ? "none" : ExtractLocalName(r.Parent))}\n" + $"- Comment: {r.Comment ?? "none"}\n" + $"- Inverse Name: {r.InverseName ?? "none"}\n" + $"- Source: {FormatEndpoint(r.SourceEndpointMembers)}\n" + $"- Target: {FormatEndpoint(r.TargetEndpointMembers)}\n" + $"- Containment: {(r.IsContainment ? "yes" : "no")}\n" + (r.IsAbstract ? "- Abstract: true\n" : "") + "- Edge Properties: " + propertyNames + (TypePinRendering.DescribeRelationship(r.Uri, r.PropertyPins) is { Length: > 0 } pinSection ? "\n" + pinSection.TrimEnd() : "");
    }

	[Description("List all functions (fno:Function) defined in a domain's ontology. Functions are named\r\ncalculations with typed parameters and a single typed output, bound by instance-map\r\nCalculated property strategies. Returns the output type and parameter count for each.")]
	private async Task<string> ListOntologyFunctions(
		[Description("Domain name")] string domain)
	{
		var result = await SendQuery<IEnumerable<FunctionDefinition>>(
			new GetDomainFunctionsQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var functions = result.Value.ToList();
		if (functions.Count == 0)
			return "No functions defined in this domain.";

		// Both the summary and the detail text for functions come from FunctionToolSupport.
		return string.Join("\n", functions.Select(FunctionToolSupport.RenderFunctionSummary));
	}

	[Description("Get full detail for a specific function in a domain: every parameter (name, type,\r\npredicate URI, required), the output (name, type, predicate URI), the C# implementation\r\nbody, and the multi-row anchor if set. Use this before wiring a CalculatedStrategy so you\r\nhave the exact parameter predicate URIs to bind in a property strategy's arguments.")]
	private async Task<string> GetOntologyFunction(
		[Description("Domain name")] string domain,
		[Description("Function local name")] string functionName)
	{
		// Unlike the other detail tools, this sends a single-function query by name and skips
		// ResolveLocalName, so qualifiers and the ambiguity check do not apply here. A missing
		// function is reported through the query's own error.
		var result = await SendQuery<FunctionDefinition>(
			new GetDomainFunctionQuery(domain, ResolveBranch(), functionName));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		return FunctionToolSupport.RenderFunctionDetail(result.Value);
	}

	[Description("List all Data Types (compound value classes) defined in a domain's ontology. A Data\r\nType groups existing first-class Properties into a named, reusable compound shape\r\n(e.g. 'TVQ' = Timestamp+Value+Quality). Another Property's range can reference a Data\r\nType by its local name to give that Property a compound value — see the 'range'\r\nparameter on DefineOntologyProperties. Returns the full URN, declaring library (when\r\nimported), and field list for each.")]
	private async Task<string> ListOntologyDataTypes(
		[Description("Domain name")] string domain)
	{
		var result = await SendQuery<IEnumerable<CompoundPropertyType>>(
			new GetDomainDataTypesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var types = result.Value.ToList();
		if (types.Count == 0)
			return "No data types defined in this domain.";

		// Singular or plural by field count: one field prints "1 field: Value", and three print "3
		// fields: A, B, C".
		return string.Join("\n", types.Select(d =>
			$"- **{d.Uri}**{FormatProvenance(d.SourceLibrary)} (Kind: Data Type, {d.Fields.Count} field{(d.Fields.Count == 1 ? "" : "s")}: {string.Join(", ", d.Fields.Select(f => f.Name))})"));
	}

	[Description("Get detailed information about a specific Data Type, including its ordered field list\r\nand each field's resolved type (an xsd: datatype or another Data Type's local name).\r\nAccepts a plain local name (scope-first: the domain's own Data Type wins over an\r\nimported same-name one), a full URN, or a 'Library:LocalName' qualifier to reach an\r\nimported definition directly. A local name declared in more than one imported library\r\nreturns an ambiguity error listing every candidate URN instead of guessing.")]
	private async Task<string> GetOntologyDataType(
		[Description("Domain name")] string domain,
		[Description("Data Type local name (e.g., 'TVQ'), full URN, or 'Library:LocalName' qualifier")] string dataTypeName)
	{
		var result = await SendQuery<IEnumerable<CompoundPropertyType>>(
			new GetDomainDataTypesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var types = result.Value.ToList();
		var resolution = ResolveLocalName(domain, dataTypeName, types.Select(d => (d.Uri, d.SourceLibrary)).ToList());
		if (resolution.AmbiguousCandidates is not null)
			return FormatAmbiguityError("Data Type", dataTypeName, resolution.AmbiguousCandidates,
				types.Select(d => (d.Uri, d.SourceLibrary)).ToList());

		var dataType = resolution.ResolvedUri is null
			? null
			: types.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

		if (dataType is null)
			return $"ERROR: {Error.EntityNotFound("DataType", dataTypeName).Message}";

		// Fields keep their declared order, and each type goes through FormatFieldType, so XML
		// Schema types print as xsd:name and Data Type references print as local names.
		var fieldLines = dataType.Fields.Select(f => "  - " + f.Name + ": " + FormatFieldType(f.TypeUri));
		return $"**{dataType.Uri}**{FormatProvenance(dataType.SourceLibrary)}\n" +
			   $"- Kind: Data Type\n" +
			   $"- Fields (in order):\n{string.Join("\n", fieldLines)}";
	}

	[Description("List all Enumeration Types (code lists) defined in a domain's ontology. An Enumeration\r\nType is a named, reusable closed set of key→label pairs: the KEY is what flows on the wire\r\n(a PLC integer, a boolean flag, a string status code) and the LABEL is what a human reads.\r\nA Property picks one up via the 'enumType' parameter on DefineOntologyProperties, which\r\ntypes that property's values by the code list WITHOUT changing its wire type.\r\n\r\nReturns each enum's full URN, declaring library (when imported), declared KEY TYPE and\r\nmember count. The key type is the filter that matters when choosing an enum for a\r\nproperty: the property's range must equal it.")]
	private async Task<string> ListOntologyEnumTypes(
		[Description("Domain name")] string domain)
	{
		var result = await SendQuery<IEnumerable<EnumerationType>>(
			new GetDomainEnumTypesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var enums = result.Value.ToList();
		if (enums.Count == 0)
			return "No enumeration types defined in this domain.";

		// The key type goes through FormatFieldType, and the member count uses the same singular
		// or plural rule as the data type list.
		return string.Join("\n", enums.Select(e =>
			$"- **{e.Uri}**{FormatProvenance(e.SourceLibrary)} (Kind: Enumeration Type, " +
			$"Key type: {FormatFieldType(e.KeyType)}, {e.Members.Count} member{(e.Members.Count == 1 ? "" : "s")})"));
	}

	[Description("Get detailed information about a specific Enumeration Type, including its declared key\r\ntype and its full member list IN ORDER, with each member's three facets: the wire KEY, the\r\ncode-safe NAME (what a function body types, e.g. StatusEnum.Cleaning) and the display\r\nLABEL. Accepts a plain local name (scope-first: the domain's own enum wins over an\r\nimported same-name one), a full URN, or a 'Library:LocalName' qualifier to reach an\r\nimported definition directly. A local name declared in more than one imported library\r\nreturns an ambiguity error listing every candidate URN instead of guessing.\r\n\r\nCall this before UpdateOntologyEnumTypes: that tool takes a FULL REPLACEMENT member roster,\r\nso this is where you get the current list to modify.")]
	private async Task<string> GetOntologyEnumType(
		[Description("Domain name")] string domain,
		[Description("Enumeration Type local name (e.g., 'StatusEnum'), full URN, or 'Library:LocalName' qualifier")] string enumTypeName)
	{
		var result = await SendQuery<IEnumerable<EnumerationType>>(
			new GetDomainEnumTypesQuery(domain, ResolveBranch()));

		if (!result.IsSuccess)
			return $"ERROR: {result.Error.Message}";

		var enums = result.Value.ToList();
		var resolution = ResolveLocalName(domain, enumTypeName, enums.Select(e => (e.Uri, e.SourceLibrary)).ToList());
		if (resolution.AmbiguousCandidates is not null)
			return FormatAmbiguityError("Enumeration Type", enumTypeName, resolution.AmbiguousCandidates,
				enums.Select(e => (e.Uri, e.SourceLibrary)).ToList());

		var enumType = resolution.ResolvedUri is null
			? null
			: enums.FirstOrDefault(x => x.Uri == resolution.ResolvedUri);

		if (enumType is null)
			return $"ERROR: {Error.EntityNotFound("EnumType", enumTypeName).Message}";

		return RenderEnumTypeDetail(enumType);
	}

	private static string RenderEnumTypeDetail(EnumerationType e)
	{
		// An enum with no members gets a placeholder line, so the Members header is never left
		// with nothing under it.
		var memberLines = e.Members.Count == 0
			? "  (none — declared, no members yet)"
			: string.Join("\n", e.Members.Select(m =>
				$"  - key: {m.Key} | name: {m.Name} | label: {m.Label ?? "none"}"));

		return $"**{e.Uri}**{FormatProvenance(e.SourceLibrary)}\n" +
			   $"- Kind: Enumeration Type\n" +
			   $"- Label: {e.Label ?? "none"}\n" +
			   $"- Comment: {e.Comment ?? "none"}\n" +
			   $"- Key type: {FormatFieldType(e.KeyType)}\n" +
			   $"- Members (in order):\n{memberLines}";
	}

	// --- Helpers ---

	private async Task<Result<TValue>> SendQuery<TValue>(IRequest<Result<TValue>> query)
	{
		// The await stays inside the using scope, so the scope is disposed only after Send has
		// finished. Returning the task without awaiting it would dispose the scope while the
		// handler is still running.
		using var scope = _scopeFactory.CreateScope();
		var sender = scope.ServiceProvider.GetRequiredService<ISender>();
		return await sender.Send(query);
	}

	/// <summary>
	/// Evaluated separately by each tool call, before its query is sent.
	/// </summary>
	private string ResolveBranch() => AgentBranchScope.RequireBranch(_executionContext);

	/// <summary>
	/// Takes the text after the last colon. For example, "urn:lib:Pump" gives "Pump", a string with
	/// no colon is returned unchanged, and null or empty gives "none".
	/// </summary>
	private static string ExtractLocalName(string uri)
	{
		if (string.IsNullOrEmpty(uri))
			return "none";
		var colonIndex = uri.LastIndexOf(':');
		return colonIndex >= 0 ? uri[(colonIndex + 1)..] : uri;
	}

	private static string FormatAttachedTypes(IReadOnlyList<string> attachedTypes)
	{
		// Shortens each attached type URI to its local name. An empty list prints "none".
		return attachedTypes.Count > 0 ? string.Join(", ", attachedTypes.Select(d => ExtractLocalName(d))) : "none";
	}

	private static string FormatEndpoint(IReadOnlyList<string> endpointMembers)
	{
		// Endpoint members are joined with " | " to show a union of allowed types. An empty list
		// prints "none".
		return endpointMembers.Count > 0 ? string.Join(" | ", endpointMembers.Select(ExtractLocalName)) : "none";
	}

	private static string FormatFieldType(string typeUri)
	{
		// The marker is matched without regard to case. For example, a URI ending in
		// "XMLSchema#integer" gives "xsd:integer", and any other URI falls back to its local name.
		var xsdIndex = typeUri.IndexOf("XMLSchema#", System.StringComparison.OrdinalIgnoreCase);
		return xsdIndex >= 0 ? $"xsd:{typeUri[(xsdIndex + "XMLSchema#".Length)..]}" : ExtractLocalName(typeUri);
	}

	private static string FormatProvenance(string? sourceLibrary)
	{
		// A null library adds nothing, so the definition prints with no "(from ...)" suffix.
		return sourceLibrary is null ? "" : $" (from {sourceLibrary})";
	}

	/// <summary>
	/// Any kind other than DataType or Enum prints as "Entity".
	/// </summary>
	private static string FormatKind(NodeKind kind) => kind switch
	{
	    NodeKind.DataType => "Data Type",
	    NodeKind.Enum => "Enumeration Type",
	    _ => "Entity"
	};

	/// <summary>
	/// Only a non-null ResolvedUri gives a URI to look up, and only a non-null AmbiguousCandidates
	/// triggers the ambiguity error. When both are null, the caller reports not-found.
	/// </summary>
	private readonly record struct NameResolution(string? ResolvedUri, IReadOnlyList<string>? AmbiguousCandidates);

	/// <summary>
	/// Tries the input in a fixed order: a full URI as given, then a 'Library:LocalName' qualifier,
	/// then the domain's own scope, then a search by local name across all candidates. The first
	/// rule that applies decides the result.
	/// </summary>
	private static NameResolution ResolveLocalName(string scope, string requestedName, IReadOnlyList<(string Uri, string? SourceLibrary)> candidates)
	{
		// Must run before the colon split, because "urn:..." has a colon at index 3 and would
		// otherwise be read as a qualifier for a library named "urn". The URI is returned without
		// checking candidates.
		if (requestedName.StartsWith("urn:", StringComparison.Ordinal) ||
			requestedName.StartsWith("http://", StringComparison.Ordinal) ||
			requestedName.StartsWith("https://", StringComparison.Ordinal))
		{
			return new NameResolution(ResolvedUri: requestedName, AmbiguousCandidates: null);
		}

		// Requiring colon > 0 means a leading colon such as ":Pump" is not read as a qualifier
		// with an empty library. It falls through to the plain-name path with the colon still in
		// the name. For example, "Core:Pump" becomes BuildUri("Core", "Pump").
		var colon = requestedName.IndexOf(':');
		if (colon > 0)
		{
			var library = requestedName[..colon];
			var local = requestedName[(colon + 1)..];
			return new NameResolution(ResolvedUri: UrnHelper.BuildUri(library, local), AmbiguousCandidates: null);
		}

		// No qualifier / plain local name - scope-first
		var scopedUri = UrnHelper.BuildUri(scope, requestedName);
		// Scope-first: when the domain declares the name itself, that URI wins even if imported
		// libraries declare the same local name.
		if (candidates.Any(c => c.Uri == scopedUri))
			return new NameResolution(ResolvedUri: scopedUri, AmbiguousCandidates: null);

		// Not own-scope - cross-library, matched by the URN's own local-name segment
		var matches = candidates
			.Where(c => ExtractLocalName(c.Uri) == requestedName)
			.Select(c => c.Uri)
			.Distinct()
			.ToList();

		// Zero matches means not found, one match is used directly, and two or more are returned
		// as candidates with no URI picked.
		return matches.Count switch
		{
			0 => new NameResolution(ResolvedUri: null, AmbiguousCandidates: null),
			1 => new NameResolution(ResolvedUri: matches[0], AmbiguousCandidates: null),
			_ => new NameResolution(ResolvedUri: null, AmbiguousCandidates: matches)
		};
	}

	private static string FormatAmbiguityError(
		string kind,
		string requestedName,
		IReadOnlyList<string> candidateUris,
		IReadOnlyList<(string Uri, string? SourceLibrary)> allEntities)
	{
		// GroupBy before ToDictionary avoids a duplicate-key exception when a URI is listed more
		// than once. The first entry's source library is kept.
		var provenanceByUri = allEntities
			.GroupBy(e => e.Uri)
			.ToDictionary(g => g.Key, g => g.First().SourceLibrary);

		// A candidate missing from the map gets null from GetValueOrDefault, which
		// FormatProvenance prints as no suffix.
		var lines = candidateUris.Select(uri =>
			$"  - {uri}{FormatProvenance(provenanceByUri.GetValueOrDefault(uri))}");

		// The message states how many candidates there are and points the caller to a full URN or
		// a qualifier to choose one.
		return $"ERROR: '{requestedName}' is ambiguous - {candidateUris.Count} {kind} types declare that " +
			   $"local name across imported libraries:\n{string.Join("\n", lines)}\n" +
			   "Use one of the full URNs above (or a 'Library:LocalName' qualifier) to select one.";
	}

	private static string FormatRange(NodeDefinition n, PropertyDefinition p)
	{
		// A property carrying Defer-strategy open leaves renders the ordinary range line PLUS the
		// parent node type's own pin line for that property.
		return p.OpenLeaves is { Count: > 0 }
			? FormatRange(p with { OpenLeaves = null }) + TypePinRendering.Describe(n.Uri, n.PropertyPins, p)
			: FormatRange(p);
	}

	private static string FormatRange(PropertyDefinition p)
	{
		// A non-empty plain Range wins outright, and any compound, union or open-leaf data is not
		// shown.
		if (!string.IsNullOrEmpty(p.Range))
			return p.Range;

		// Defer-strategy open leaves (unpinned union members) are reported as unresolved, so an
		// intentional Defer can be told apart from a failure.
		var deferNote = p.OpenLeaves is { Count: > 0 }
			? $" — Defer, unresolved ({string.Join("; ", p.OpenLeaves.Select(l => l.Path.Length == 0 ? $"one of: {string.Join(" | ", l.Members.Select(ExtractLocalName))}" : $"{l.Path} is one of {string.Join(" | ", l.Members.Select(ExtractLocalName))}"))}); a type using it cannot compile until it is pinned"
			: "";

		// The compound branch is checked before the union branch, so a property with both shows
		// only its compound range.
		if (p.CompoundRange is not null)
		{
			// A compound range: the base Data Type plus any per-field type and enum overrides.
			var overrides = p.CompoundRange.FieldTypeOverrides.Count > 0 ? $" (overrides: {string.Join(", ", p.CompoundRange.FieldTypeOverrides.Select(kv => $"{kv.Key}={ExtractLocalName(kv.Value)}"))})" : "";
			// FieldEnumOverrides may be null, so it gets a null-safe check, while
			// FieldTypeOverrides is read directly.
			var enumOverrides = p.CompoundRange.FieldEnumOverrides is { Count: > 0 }
				? $" (enums: {string.Join(", ", p.CompoundRange.FieldEnumOverrides.Select(kv => $"{kv.Key}={ExtractLocalName(kv.Value)}"))})"
				: "";
			// For example, base TVQ with a Value override to a double URI prints "compound: TVQ
			// (overrides: Value=double)". Any enum overrides and the Defer note follow after it.
			return $"compound: {ExtractLocalName(p.CompoundRange.BaseCompoundUri)}{overrides}{enumOverrides}{deferNote}";
		}

		if (p.UnionMembers is { Count: > 0 })
		{
			var unionClause = $"one of: {string.Join(" | ", p.UnionMembers.Select(ExtractLocalName))}";
			// With open leaves, the whole union line is marked Defer, unresolved, and deferNote is
			// not used here. Without them, it prints only the union members.
			return p.OpenLeaves is { Count: > 0 }
				? $"Defer, unresolved ({unionClause}); a type using it cannot compile until it is pinned"
				: unionClause;
		}

		// Reached when there is no plain range, no compound range and no non-empty union.
		return "unknown";
	}

	private static string FormatEnumSuffix(string? enumTypeUri)
	{
		// Appended after the range in list and node lines. A property with no enum type gets no
		// suffix.
		return enumTypeUri is null ? "" : $" [enum: {ExtractLocalName(enumTypeUri)}]";
	}

	private static string FormatEnumDetailLine(string? enumTypeUri)
	{
		// Used only in the property detail view. It returns a whole line with its newline, or an
		// empty string so the detail text stays free of blank lines.
		return enumTypeUri is null ? "" : $"- Enum: {ExtractLocalName(enumTypeUri)} (wire values are this enum's member KEYS, never its label/name — GetOntologyEnumType shows the roster)\n";
	}
}
