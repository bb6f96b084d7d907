/*
 * Exposes four agent tools for authoring instance maps within one domain: creating empty map
 * files, and adding, updating and removing definitions. Each tool takes an array argument and
 * turns it into one MediatR batch command. That command carries the domain, the branch and commit
 * author taken from the agent execution context, and the per-item payloads. The shared dispatcher
 * receives the command, the item names in request order, a past-tense verb and a projection of
 * each returned value, and produces the text the agent sees. Tool metadata comes from the
 * Description attributes on the private methods and their parameters, which AIFunctionFactory
 * reads when GetTools builds the functions.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.InstanceMaps;
using Selravo.Atlas.Application.V2.Domains.Instances;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Tool provider exposing the write surface for instance maps the authoring
/// agent uses to expand an authored ontology node into concrete instances —
/// the instance builder. Admin only. Instance maps live in <c>.map.json</c>
/// files in a <c>{Domain}/instances/</c> directory. An instance map file holds
/// multiple definitions, which is why this provider is definition-first:
/// definitions are addressed by their globally unique id.
/// </summary>
public class InstanceMapWriteToolProvider : IToolProvider
{
    /// <summary>
    /// Returned through RequiredRole so the host can restrict the provider; nothing in this class
    /// checks the role itself.
    /// </summary>
    private const string AdminRole = "pulse:administrator";
    /// <summary>
    /// Handed unchanged to the dispatcher on every tool call; this class never resolves services
    /// from it directly.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Read on each call, not at construction, so the branch and author reflect the context at the
    /// moment a tool runs.
    /// </summary>
    private readonly IAgentExecutionContext _executionContext;

    /// <inheritdoc />
    public string Name => nameof(InstanceMapWriteToolProvider);

    /// <inheritdoc />
    public string RequiredRole => AdminRole;

    /// <summary>
    /// Only stores its two dependencies; all branch and author lookups are deferred to the tool
    /// methods.
    /// </summary>
    public InstanceMapWriteToolProvider(IServiceScopeFactory scopeFactory, IAgentExecutionContext executionContext)
    {
        // Kept for SendBatchCommand, the single place the factory is used.
        _scopeFactory = scopeFactory;
        // Shared by ResolveBranch and ResolveAuthor, so every command in a call is built from the
        // same context.
        _executionContext = executionContext;
    }

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools()
    {
        // Tool names come from nameof, so renaming a method renames the tool. The description
        // strings refer to sibling tools by these exact names (for example "use
        // CreateInstanceMapFiles first"), so a rename must also update that text.
        yield return AIFunctionFactory.Create(CreateInstanceMapFiles, nameof(CreateInstanceMapFiles));
        // Bound to a private method, which works because the delegate is created inside the class;
        // AIFunctionFactory reads the method and parameter Description attributes to describe the
        // tool and its arguments to the model.
        yield return AIFunctionFactory.Create(AddInstanceMapDefinitions, nameof(AddInstanceMapDefinitions));
        // Items are enumerated lazily by the yield, so a new function object is built each time
        // GetTools is enumerated.
        yield return AIFunctionFactory.Create(UpdateInstanceMapDefinitions, nameof(UpdateInstanceMapDefinitions));
        // Remove is listed last; the order here is simply the order in which the tools are yielded
        // to the caller.
        yield return AIFunctionFactory.Create(RemoveInstanceMapDefinitions, nameof(RemoveInstanceMapDefinitions));
    }

    /// <summary>
    /// This text is the only documentation the model receives for the tool. The one-commit and
    /// array-index promises are not enforced in this method, so the text has to stay in step with
    /// what the command and dispatcher actually do.
    /// </summary>
    [Description(
        "Create one or more new empty .map.json files in a domain's instances/ directory — ALWAYS\r\n" +
        "an array, even for a single file. Use before AddInstanceMapDefinitions when the target\r\n" +
        "file(s) do not yet exist. Each file name must end with '.map.json'. The whole array is\r\n" +
        "created as ONE commit.\r\n\r\n" +
        "ALL-OR-NOTHING: if any file already exists, NOTHING is committed and the error names the\r\n" +
        "failing item by its ARRAY INDEX.")]
    private async Task<string> CreateInstanceMapFiles(
        [Description("Domain name — the batch is scoped to this ONE domain.")] string domain,
        [Description("Array of file names to create (e.g. ['packaging-line.map.json', 'utilities.map.json']).")] string[] fileNames)
    {
        // The file names go into the command in the order given, so an index in any reported
        // failure refers to the same position in fileNames.
        var command = new CreateInstanceMapFilesCommand(domain, ResolveBranch(), ResolveAuthor(), fileNames);
        // The same array doubles as the item-name list. The projection turns each returned value
        // into a tuple with no path and the value itself as display name, reported with the verb
        // "created".
        return await SendBatchCommand(command, fileNames, "created", name => new(null, name));
    }

    /// <summary>
    /// The parameter text below names the fields fileName, id, name, type, instanceId, description,
    /// label, sources, map, source, target and properties. These are exactly the entry properties
    /// copied at 216, so adding or dropping a field there means editing this text as well.
    /// </summary>
    [Description(
        "Add one or more new instance map definitions — ALWAYS an array, even for a single\r\n" +
        "definition. Instance maps define A-Box instances — concrete equipment, sites, or other\r\n" +
        "entities that populate the domain model. The whole array is applied as ONE commit: because\r\n" +
        "the whole domain is already loaded into one worktree for the write, a single call can\r\n" +
        "populate an entire boundary-grouped A-Box across SEVERAL .map.json files at once (each\r\n" +
        "entry names its OWN fileName) — that file must already exist, use CreateInstanceMapFiles\r\n" +
        "first if needed, or ListInstanceMapFiles to see available files.\r\n\r\n" +
        "Definition IDs are globally unique across every file in the domain, including against\r\n" +
        "earlier items in this SAME array — a duplicate anywhere is rejected.\r\n\r\n" +
        "Expansion mode is auto-detected from each definition's structure:\r\n" +
        "- Singleton: no sources, map absent or all single-value data entries\r\n" +
        "- StaticTemplate: no sources, map has multi-value data entries\r\n" +
        "- RowsetTemplate: sources block present (rows fetched from connector binding paths)\r\n\r\n" +
        "Author maps by default: a single instance is a one-item map (instanceId 'Tank-[Num]' with\r\n" +
        "map [{name: 'Num', data: '1'}]), which grows by editing the data string. Omit map only for\r\n" +
        "the single root of the structure or an entity explicitly called a one-off.\r\n\r\n" +
        "IMPORTANT — Placeholder syntax uses SQUARE BRACKETS [Name], NOT curly braces.\r\n" +
        "Examples: 'Tank-[Num]', 'Pump-[Line]-[Pos]', '[Facility].[Site]'.\r\n" +
        "Placeholders reference map entry names and are resolved during expansion.\r\n\r\n" +
        "IMPORTANT — Connector binding paths (BoundStrategy.bindingPath, sources.bindingPath) are\r\n" +
        "slash-delimited paths that START with the connector's instance id. They are NOT 'scheme://'\r\n" +
        "URIs — never emit 'historian://', 'opc://', or 'sql://'.\r\n" +
        "Real example: 'historian-juice-factory/The Juice Factory/131-TT-[Num].PV'.\r\n" +
        "Never invent a binding path; see the sources/bindingPath field docs for how to obtain one.\r\n\r\n" +
        "ALL-OR-NOTHING: if any item is rejected (e.g. its id already exists, or its file does not\r\n" +
        "exist), NOTHING is committed and the error names the failing item by its ARRAY INDEX. Fix\r\n" +
        "that element and resend the whole array.")]
    private async Task<string> AddInstanceMapDefinitions(
        [Description("Domain name — the batch is scoped to this ONE domain; all items land in it.")] string domain,
        [Description("Array of instance map definitions. Each entry has:\r\n" +
            "- fileName (string, required): instance map file this definition is written into\r\n" +
            "  (e.g., 'packaging-line.map.json'). PER-ITEM — may differ across entries in the same\r\n" +
            "  array, so one call can populate several files in one commit. The file must already\r\n" +
            "  exist — use CreateInstanceMapFiles first, or ListInstanceMapFiles to see available\r\n" +
            "  files.\r\n" +
            "- id (string, required): Definition ID — the globally unique, stable key for this\r\n" +
            "  instance map definition (e.g., 'fermtanks'). Identifies the DEFINITION itself, not\r\n" +
            "  the instances it produces. Must be unique across every file in the domain, including\r\n" +
            "  against earlier entries in this SAME array.\r\n" +
            "- name (string, required): Definition name — human-readable metadata ABOUT the map\r\n" +
            "  definition (e.g., 'Fermentation Tanks'), shown only on definition-oriented rows (the\r\n" +
            "  Instance Builder tree, Definitions mode). This is NOT what instance views display —\r\n" +
            "  author 'label' for the per-instance display name.\r\n" +
            "- type (string, required): ontology node type URI for the instances this definition\r\n" +
            "  creates (e.g., 'urn:atlas:ontology:my-domain:FermentationTank'). Use ListOntologyNodes\r\n" +
            "  to find valid type URIs. Must NOT be an abstract type: abstract types are\r\n" +
            "  derivation-only (ListOntologyNodes and ListOntologyRelationships mark them Abstract)\r\n" +
            "  and are rejected with InstanceMap.AbstractType; use a concrete subtype instead.\r\n" +
            "- instanceId (string, required): Instance ID template with [placeholder] syntax — the\r\n" +
            "  per-instance URN used as each expanded instance's identity. Placeholders reference map\r\n" +
            "  entry names and are resolved per-row during expansion. Examples: 'Tank-[Num]' (expands\r\n" +
            "  per map row; with map data '1' it is a one-item map, the normal way to author ONE\r\n" +
            "  instance), 'valve-[Unit]-[Pos]' (multi-placeholder). Avoid a placeholder-free id such\r\n" +
            "  as 'pump-001' unless it is the single root of the structure or explicitly a one-off.\r\n" +
            "- description (string, optional): description of this instance map definition.\r\n" +
            "- label (string, optional): Instance label — the per-instance DISPLAY NAME shown in the\r\n" +
            "  UI (Instance Hierarchy, instances table, concrete-instance inspector), using the SAME\r\n" +
            "  [placeholder] syntax and per-index resolution as instanceId (e.g., 'Fermentation Tank\r\n" +
            "  [Num]' -> 'Fermentation Tank 1', 'Fermentation Tank 2', ...). Author this — not 'name'\r\n" +
            "  — when you want instances to carry a human-friendly display name: 'name' is definition\r\n" +
            "  metadata and is never shown on instance views. Optional; omit to keep today's fallback\r\n" +
            "  (the instance's URI local name).\r\n" +
            "- sources (object, optional): sources for RowsetTemplate mode. Each entry is a\r\n" +
            "  sourceName -> SourceDefinition with:\r\n" +
            "  - bindingPath (string, required): connector binding path identifying the rowset to\r\n" +
            "    fetch. Slash-delimited segments starting with the connector's instance id — NOT a\r\n" +
            "    'scheme://' URI. Example: 'erp-database/Workorders'. The path must be advertised by\r\n" +
            "    a connected connector (or match one of its templates), otherwise the map fails\r\n" +
            "    validation (I-B10).\r\n" +
            "  - transforms (object, optional): map of columnName -> { regex } applied per-row. Each\r\n" +
            "    transform's regex is matched against the named column on each row; named capture\r\n" +
            "    groups become new columns. Rows that don't match are dropped.\r\n" +
            "  When sources is set, map[].data uses the [sourceName.columnName] reference syntax\r\n" +
            "  instead of count-encoded values.\r\n" +
            "- map (array, optional): map entries define columns of data for template expansion.\r\n" +
            "  Each entry has:\r\n" +
            "  - name (string): column name, referenced as [Name] in instanceId and other templates\r\n" +
            "  - data (string, required): values in 'value*count' notation, comma-separated.\r\n" +
            "    Examples: '001*1,002*1,003*1' (3 explicit values), '0001-2000' (range shorthand),\r\n" +
            "    '500*800,750*600' (500 repeated 800 times, then 750 repeated 600 times),\r\n" +
            "    'Row1*8,Row2*8' (string values with repeat counts).\r\n" +
            "    NO SPACES in a value before '*' — a space (e.g. 'Row 1*8') breaks the multiplier\r\n" +
            "    match and silently falls back to a literal comma-split, producing garbage values\r\n" +
            "    ('Row 1*8', 'Row 2*8' as-is) instead of repeats. Use 'Row1' not 'Row 1'.\r\n" +
            "    The entry with the most values determines instance count.\r\n" +
            "    In RowsetTemplate mode, data is a [sourceName.columnName] reference instead.\r\n" +
            "  - wrap (bool, default false): when true, shorter columns cycle; when false, they\r\n" +
            "    repeat last value.\r\n" +
            "- source (string, optional) and target (string, optional): the reserved endpoint\r\n" +
            "  templates for a RELATIONSHIP instance map — set BOTH only when the map type is a\r\n" +
            "  relationship archetype (a type rooted at atlas:RelationshipBase or atlas:ContainsBase).\r\n" +
            "  A relationship is authored as its OWN instance map: the type is the archetype, and\r\n" +
            "  source/target are instance-ID templates (same [placeholder] syntax as instanceId)\r\n" +
            "  naming the two endpoint instances, resolved from the rows and sources this map itself\r\n" +
            "  declares (e.g. an asset register that joins the two ends). Each expanded row becomes\r\n" +
            "  one edge from its source instance to its target instance. These are SINGULAR strings,\r\n" +
            "  distinct from the plural sources connector block above. Omit BOTH on ordinary maps.\r\n" +
            "- properties (object, optional): property strategies keyed by property URI. Each value\r\n" +
            "  is a list of strategy intervals:\r\n" +
            "  - type: 'StaticStrategy' (fixed value), 'BoundStrategy' (live-bound to a connector\r\n" +
            "    binding path), 'CalculatedStrategy' (computed), 'CompositeStrategy' (data-type\r\n" +
            "    property sourced per field), or 'ReferenceStrategy' (cross-node alias: this property's value IS\r\n" +
            "    another node's property value, resolved live on read — no copy, no edge)\r\n" +
            "  - value (for StaticStrategy): the fixed value. Can use [placeholder] syntax for\r\n" +
            "    per-instance values (e.g., '[Cap]'). IMPORTANT — if the property is bound to an\r\n" +
            "    Enumeration Type (ADR 030; GetOntologyProperty shows an 'Enum:' line naming it, and\r\n" +
            "    GetInstanceMapDefinition annotates an already-bound property's header line with its\r\n" +
            "    roster), this value MUST be that enum's raw member KEY — e.g. the integer 10 or the\r\n" +
            "    string \"10\" — NEVER its label or codegen name (\"Cleaning-in-Place\" / \"Cleaning\").\r\n" +
            "    Call GetOntologyEnumType for the exact key roster; do not guess it from the label.\r\n" +
            "    A key with no current match is still accepted as ordinary data — enums never add\r\n" +
            "    validation, so an unmodelled key is never rejected.\r\n" +
            "  - bindingPath (for BoundStrategy): the connector binding path this property streams\r\n" +
            "    from. FORMAT: slash-delimited segments that START with the connector's instance id —\r\n" +
            "    '{connectorInstanceId}/{...connector-specific segments}'. This is NOT a URI: never\r\n" +
            "    emit a 'scheme://' prefix such as 'historian://', 'opc://', or 'sql://'.\r\n" +
            "    Real example (Selravo Historian, whose paths are '{instanceId}/{dataset}/{topic}'):\r\n" +
            "    'historian-juice-factory/The Juice Factory/131-TT-[Num].PV' — note that segments may\r\n" +
            "    contain spaces and dots. Other connectors: '{instanceId}/{browsePath}' (OPC UA),\r\n" +
            "    '{instanceId}/{elementId}' (I3X), '{instanceId}/{topic}' (SQL).\r\n" +
            "    Supports [placeholder] syntax; placeholders interpolate per-instance, and the\r\n" +
            "    resulting CONCRETE path must exactly match a binding path advertised by a connected\r\n" +
            "    connector, or match one of that connector's templates.\r\n" +
            "    WARNING: unlike sources.bindingPath, this path is NOT validated at author time. A\r\n" +
            "    wrong path is accepted, compiles cleanly, and then silently produces no value at\r\n" +
            "    runtime. Do NOT guess it. Obtain the exact path by reading an existing BoundStrategy\r\n" +
            "    in the domain (GetInstanceMapDefinition renders it as 'bound path=...'), or by\r\n" +
            "    asking the user for the path from the connector's advertised catalog.\r\n" +
            "  - functionUri (for CalculatedStrategy): URI of the calculation function\r\n" +
            "  - arguments (for CalculatedStrategy): list of the function's bound arguments. Each\r\n" +
            "    entry has: type ('literal' — uses value, or 'propertyRef' — uses propertyUri),\r\n" +
            "    parameter (the function parameter this argument binds — either the bare parameter\r\n" +
            "    name, e.g. 'level', OR the full parameter predicate URI, e.g.\r\n" +
            "    'urn:atlas:ontology:my-lib:param/level'; both are accepted and resolve to the same\r\n" +
            "    parameter at compile time), value (for 'literal'), propertyUri (for 'propertyRef'),\r\n" +
            "    instanceUri (optional, for 'propertyRef' only — makes it a cross-node reference read\r\n" +
            "    from that instance instead of this calc's own entity; omit for the same-entity\r\n" +
            "    reference), order (int, argument position).\r\n" +
            "  - members (for CompositeStrategy): used when the property's range is a Data Type. A dict\r\n" +
            "    keyed by the full FIELD property URI (GetOntologyDataType lists the fields), each mapping to\r\n" +
            "    its own list of strategy intervals (same shape as this properties dict). Each field is\r\n" +
            "    configured with its own independent strategy; a nested data-type field may carry its own\r\n" +
            "    CompositeStrategy.\r\n" +
            "  - instanceUri + propertyUri (for ReferenceStrategy): the target node's instanceId\r\n" +
            "    (supports [placeholder] syntax) and the full target property URI to alias. The\r\n" +
            "    target property's range must match this property's range.\r\n" +
            "  - validFrom (optional): ISO-8601 datetime for time-varying strategies")] InstanceMapEntry[] definitions)
    {
        // Each entry becomes an item that keeps its own FileName next to the request, because one
        // batch may write into several files. Select followed by ToList keeps the input order, so
        // item i here is definitions[i]. Arguments are positional: Label, Source and Target come
        // after Properties, not next to Name, so reordering the request's parameters would
        // silently put strings in the wrong fields.
        var items = definitions.Select(d => new AddInstanceMapItem(
            d.FileName,
            new AddInstanceMapRequest(
                d.Id, d.Name, d.Type, d.InstanceId, d.Description,
                d.Sources, d.Map, d.Properties, d.Label, d.Source, d.Target))).ToList();
        // Branch and author are resolved once per call and shared by every item, so the whole
        // array lands on one branch under one identity.
        var command = new AddInstanceMapDefinitionsCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        // The item names are the ids taken from the same array in the same order as the items. For
        // a request with ids ["fermtanks", "pumps"], a failure at index 1 lines up with "pumps".
        // On success each returned InstanceMapDefinition is reported by its own Id, with no path.
        return await SendBatchCommand(command, definitions.Select(d => d.Id).ToList(), "created",
            (InstanceMapDefinition value) => (null, value.Id));
    }

    /// <summary>
    /// Unlike add, update entries carry no file name; the definition is found by id alone. The
    /// clear list described here is the only way to erase a collection or endpoint, because a null
    /// field is passed through as "keep".
    /// </summary>
    [Description(
        "Update one or more existing instance map definitions — ALWAYS an array, even for a single\r\n" +
        "definition. Each is addressed by its globally unique id (the owning file is resolved\r\n" +
        "server-side — you never need to know which file a definition lives in). Only provided\r\n" +
        "fields change per item — omit a field to leave it unchanged. To explicitly erase a\r\n" +
        "collection field (rather than leave it unchanged), name it in that item's 'clear' list —\r\n" +
        "e.g. clear: [\"properties\"] removes all properties even though properties was left\r\n" +
        "null. The whole array is applied as ONE commit. Use GetInstanceMapDefinition to inspect\r\n" +
        "current values before updating.\r\n" +
        "IMPORTANT: Placeholder syntax uses SQUARE BRACKETS [Name], NOT curly braces.\r\n\r\n" +
        "ALL-OR-NOTHING: if any item is rejected (e.g. its id does not exist), NOTHING is committed\r\n" +
        "and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateInstanceMapDefinitions(
        [Description("Domain name — the batch is scoped to this ONE domain.")] string domain,
        [Description("Array of instance map updates. Each entry has:\r\n" +
            "- id (string, required): Definition ID of the instance map definition to update.\r\n" +
            "- name (string, optional): new Definition name — human-readable metadata ABOUT the map\r\n" +
            "  definition. This is NOT the instance display name; use 'label' for that.\r\n" +
            "- type (string, optional): new ontology node type URI (e.g.,\r\n" +
            "  'urn:atlas:ontology:my-domain:FermentationTank'). Omit to leave the current type\r\n" +
            "  unchanged. Must NOT be an abstract type — re-typing onto one is rejected with\r\n" +
            "  InstanceMap.AbstractType, same as on create.\r\n" +
            "- instanceId (string, optional): new Instance ID template with [placeholder] syntax\r\n" +
            "  (e.g., 'Tank-[Num]').\r\n" +
            "- description (string, optional): new description.\r\n" +
            "- sources (object, optional): new sources block for RowsetTemplate mode (replaces all\r\n" +
            "  existing sources). See AddInstanceMapDefinitions for format details.\r\n" +
            "- map (array, optional): new map entries (replaces all existing entries). See\r\n" +
            "  AddInstanceMapDefinitions for data format details.\r\n" +
            "- properties (object, optional): new property strategies keyed by property URI\r\n" +
            "  (replaces all existing). See AddInstanceMapDefinitions for format details.\r\n" +
            "- source (string, optional) and target (string, optional): new relationship endpoint\r\n" +
            "  templates (relationship instance maps only). Leave unset to keep the current endpoint;\r\n" +
            "  use clear: [\"source\"] / [\"target\"] to erase one. See AddInstanceMapDefinitions.\r\n" +
            "- label (string, optional): new Instance label — the per-instance DISPLAY NAME shown in\r\n" +
            "  the UI, same [placeholder] syntax as instanceId. Leave unset to keep the current\r\n" +
            "  label; use clear: [\"label\"] to erase it. See AddInstanceMapDefinitions's label field\r\n" +
            "  for format details.\r\n" +
            "- clear (array of string, optional): names of fields to explicitly erase, even though\r\n" +
            "  their value argument above was left null: any of \"sources\", \"map\", \"properties\",\r\n" +
            "  \"label\", \"source\", \"target\". Without naming a field here, leaving its argument null\r\n" +
            "  means 'keep the current value' — not 'clear it'.")] InstanceMapUpdateEntry[] definitions)
    {
        // The block projects each entry to an update item while preserving array order, as in the
        // add path, so reported indexes match the input.
        var items = definitions.Select(d =>
        {
            // Positional and ordered differently from the add request: Description precedes Type,
            // and Clear sits between Properties and Label. Null fields are passed through
            // untouched; only the Clear list tells erase apart from keep. For example, Properties
            // null with Clear ["properties"] removes all properties, while Properties null with
            // Clear null leaves them as they are.
            var request = new UpdateInstanceMapApiRequest(
                d.Name, d.Description, d.Type, d.InstanceId, d.Sources, d.Map, d.Properties, d.Clear,
                d.Label, d.Source, d.Target);
            // The id stays outside the request as the item's address; the request holds only the
            // changes to apply.
            return new InstanceMapUpdateItem(d.Id, request);
        }).ToList();
        // Built the same way as the add command: one domain, one branch, one author and the
        // ordered item list.
        var command = new UpdateInstanceMapDefinitionsCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        // Names are the requested ids in order. Success output uses the Id from each returned
        // definition, reported as "updated" with no path.
        return await SendBatchCommand(command, definitions.Select(d => d.Id).ToList(), "updated",
            (InstanceMapDefinition value) => (null, value.Id));
    }

    /// <summary>
    /// The description calls removal permanent; nothing here asks for confirmation, so the model's
    /// call is the only gate.
    /// </summary>
    [Description(
        "Remove one or more instance map definitions — ALWAYS an array, even for a single\r\n" +
        "definition. Each is addressed by its globally unique id (the owning file is resolved\r\n" +
        "server-side). The whole array is removed as ONE commit. This is permanent.\r\n\r\n" +
        "ALL-OR-NOTHING: if any id does not exist, NOTHING is committed and the error names the\r\n" +
        "failing item by its ARRAY INDEX.")]
    private async Task<string> RemoveInstanceMapDefinitions(
        [Description("Domain name — the batch is scoped to this ONE domain.")] string domain,
        [Description("Array of definition ids to remove (e.g. ['pump-001', 'tank-002']).")] string[] ids)
    {
        // The ids array is used directly as the command payload, with no per-item conversion.
        var command = new RemoveInstanceMapDefinitionsCommand(domain, ResolveBranch(), ResolveAuthor(), ids);
        // The same array serves as the item names. Each returned value is reported unchanged as
        // its display name with a null path, under the verb "removed".
        return await SendBatchCommand(command, ids, "removed", id => (null, id));
    }

    /// <summary>
    /// TValue is inferred from the command's response type, Result of IReadOnlyList of TValue, so
    /// each projection is type-checked against what its handler returns: a definition for add and
    /// update, and the lambda parameter type for create and remove. Every caller here passes a null
    /// Path, so only the display name varies.
    /// </summary>
    private Task<string> SendBatchCommand<TValue>(IRequest<Result<IReadOnlyList<TValue>>> command,
        IReadOnlyList<string> itemNames, string action,
        Func<TValue, (string? Path, string DisplayName)> project)
        => AgentCommandDispatcher.SendBatchCommand(_scopeFactory, command, itemNames, action, project);

    /// <summary>
    /// Resolves the branch to author against from the agent execution context.
    /// </summary>
    private string ResolveBranch() => AgentBranchScope.RequireBranch(_executionContext);

    /// <summary>
    /// Builds the commit author from the same execution context as the branch, giving each batch
    /// one author for its single commit.
    /// </summary>
    private CommitIdentity ResolveAuthor() => CommitIdentity.FromExecutionContext(_executionContext);
}
