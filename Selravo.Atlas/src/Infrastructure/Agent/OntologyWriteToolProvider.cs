/*
 * Turns domain-ontology edit commands into tools an AI agent can call, for node types, properties,
 * relationships, data types, enumeration types and functions. GetTools concatenates six iterator
 * groups that wrap private methods with AIFunctionFactory.Create, so each method's Description
 * attributes become the tool and parameter text the model reads. Every tool method maps its entry
 * array onto request records in array order, then builds one command from the domain, the
 * session's branch and the committer identity. It passes that command with the scope factory to
 * AgentCommandDispatcher and returns the reply string. Branch and author are read from the shared
 * execution context on each call, branch first.
 */
using System.ComponentModel;
using MediatR;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.DataTypes;
using Selravo.Atlas.Application.V2.Domains.EnumTypes;
using Selravo.Atlas.Application.V2.Domains.Functions;
using Selravo.Atlas.Application.V2.Domains.Nodes;
using Selravo.Atlas.Application.V2.Domains.Properties;
using Selravo.Atlas.Application.V2.Domains.Relationships;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Shared.Model;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Agent tool provider that wraps domain ontology modelling MediatR commands.
/// Each method resolves ISender from a scope and dispatches the appropriate command.
/// </summary>
/// <remarks>
/// Requires the "pulse:administrator" role so only users with that role can
/// modify the domain ontology via the agent.
/// </remarks>
public class OntologyWriteToolProvider : IToolProvider
{
    /// <summary>
    /// The one role string RequiredRole returns. No other gate exists inside the class, so editing
    /// this value changes the role declared for every tool the provider exposes.
    /// </summary>
    private const string AdminRole = "pulse:administrator";

    /// <summary>
    /// Handed to AgentCommandDispatcher on every send and used directly by the delete helpers. A
    /// scope is created per call, so ISender and its scoped dependencies last only for that one
    /// command.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Read on every tool call by ResolveBranch and ResolveAuthor and never copied into a field.
    /// Each command therefore picks up the branch and identity the session holds at the moment the
    /// tool runs.
    /// </summary>
    private readonly IAgentExecutionContext _executionContext;

    /// <summary>Creates a new instance of <see cref="OntologyWriteToolProvider"/>.</summary>
    public OntologyWriteToolProvider(
        IServiceScopeFactory scopeFactory,
        IAgentExecutionContext executionContext)
    {
        // Only stores the dependencies. No scope is created and nothing is resolved until a tool
        // actually runs.
        _scopeFactory = scopeFactory;
        _executionContext = executionContext;
    }

    /// <inheritdoc />
    public string Name => "OntologyWriteToolProvider";

    /// <inheritdoc />
    public string? RequiredRole => AdminRole;

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools() =>
        GetNodeTools()
            .Concat(GetPropertyTools())
            .Concat(GetRelationshipTools())
            .Concat(GetDataTypeTools())
            .Concat(GetEnumTypeTools())
            .Concat(GetFunctionTools());

    // ==================== Command dispatch helpers ====================

    private Task<string> SendCommand<TValue>(
        IRequest<Selravo.Core.Domain.Abstractions.Result<TValue>> command,
        Func<TValue, object?> mapSuccess)
        => AgentCommandDispatcher.SendCommand(_scopeFactory, command, mapSuccess);

    /// <summary>Batch overload — reports an order-preserving echo of requested names rather than
    /// the result's own identity. See <see cref="AgentCommandDispatcher.SendBatchCommand{TValue}"/>.
    /// </summary>
    private Task<string> SendBatchCommand<TValue>(
        IRequest<Selravo.Core.Domain.Abstractions.Result<IReadOnlyList<TValue>>> command,
        IReadOnlyList<string> itemNames,
        string action,
        Func<TValue, (string? Uri, string Name)> project)
        => AgentCommandDispatcher.SendBatchCommand(_scopeFactory, command, itemNames, action, project);

    /// <summary>
    /// Pass-through for commands whose Result carries no value. The caller supplies the success
    /// text because a valueless Result has nothing to project into a reply.
    /// </summary>
    private Task<string> SendVoidCommand(
        IRequest<Selravo.Core.Domain.Abstractions.Result> command,
        string successMessage)
        => AgentCommandDispatcher.SendVoidCommand(_scopeFactory, command, successMessage);

    /// <summary>
    /// Guarded removal: the command returns the tri-state <c>DeleteOutcome</c>, and the agent
    /// surfaces a dependent-blocked result as a clear message rather than an exception, so the
    /// agent loop sees a plain answer.
    /// </summary>
    private async Task<string> SendDeleteCommand(
        IRequest<Selravo.Core.Domain.Abstractions.Result<DeleteOutcome>> command,
        string entityLabel,
        string name,
        string scopeLabel,
        string scopeName)
    {
        // The scope is declared with using inside an async method, so it is disposed only after
        // the awaited send has finished. Disposing it earlier would tear down the handler's scoped
        // services in the middle of the command.
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        // One command, one send. The outcome arrives wrapped in a Result, and a failed Result
        // short-circuits before Value is read.
        var result = await sender.Send(command);
        // A failure returns the Result's error message behind an ERROR: prefix, so the agent gets
        // text instead of an exception. result.Value is never touched on this path.
        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        var outcome = result.Value;
        // Deleted being true is the plain success case. Everything after this line handles an
        // outcome that was not deleted and that carries its dependents.
        if (outcome.Deleted)
            return $"Removed {entityLabel} '{name}' from {scopeLabel} '{scopeName}'.";

        // Each dependent renders as Name (Kind/ReferenceType), and the pieces are joined with a
        // comma and a space. For example, A with Kind Property and ReferenceType Range, followed
        // by B with Kind Node and ReferenceType Field, gives "A (Property/Range), B (Node/Field)".
        var dependents = string.Join(", ",
            outcome.Dependents.Select(d => $"{d.Name} ({d.Kind}/{d.ReferenceType})"));
        // The noun follows the count: exactly one gives "1 dependent", and any other count gives
        // "N dependents". The reply keeps the ERROR: prefix, so a blocked delete and a failed send
        // share the same marker and differ only in the wording after it.
        return $"ERROR: Cannot remove {entityLabel} '{name}' — still referenced by " +
               $"{outcome.Dependents.Count} {(outcome.Dependents.Count == 1 ? "dependent" : "dependents")}: " +
               $"{dependents}. Detach these first.";
    }

    /// <summary>
    /// Guarded removal that reports a dependent-blocked <c>DeleteOutcome</c> as an explicit
    /// BLOCKED message listing each referencing dependent, so a dependent conflict never
    /// looks like a successful removal.
    /// </summary>
    private async Task<string> SendGuardedDeleteCommand(
        IRequest<Selravo.Core.Domain.Abstractions.Result<DeleteOutcome>> command,
        string entityLabel,
        string name,
        string scopeLabel,
        string scopeName)
    {
        // Same scope, send and failure handling as SendDeleteCommand. Only the reply for a blocked
        // delete differs.
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        var result = await sender.Send(command);
        if (!result.IsSuccess)
            return $"ERROR: {result.Error.Message}";

        // A deleted outcome yields exactly the same Removed wording as SendDeleteCommand, so both
        // helpers report success identically.
        if (result.Value.Deleted)
            return $"Removed {entityLabel} '{name}' from {scopeLabel} '{scopeName}'.";

        // One line per dependent, in the order the outcome lists them, each formatted as "- Kind
        // 'Name' (ReferenceType)". A dependent with Kind Property, Name Flow and ReferenceType
        // Range becomes "- Property 'Flow' (Range)".
        var dependents = string.Join("\n", result.Value.Dependents.Select(d =>
            $"- {d.Kind} '{d.Name}' ({d.ReferenceType})"));
        // The BLOCKED prefix sets a dependent conflict apart from a failed send, which still
        // starts with ERROR:. The first word alone tells a refused delete from a broken call.
        return $"BLOCKED: {entityLabel} '{name}' is still in use and was NOT removed:\n" +
               $"{dependents}\n" +
               "Detach or remove these references first, then retry.";
    }

    /// <summary>
    /// Resolves the branch that the ontology-modelling tools in this session operate
    /// against — the session's selected branch. Fails the tool call when no branch was
    /// selected rather than guessing, so an edit is never issued against the wrong branch.
    /// </summary>
    private string ResolveBranch() =>
        AgentBranchScope.RequireBranch(_executionContext);

    /// <summary>
    /// Resolves the committer identity for an ontology write in this session, from the
    /// execution context (<see cref="CommitIdentity"/>). Called AFTER
    /// <see cref="ResolveBranch"/> so an unselected branch is reported first.
    /// </summary>
    private CommitIdentity ResolveAuthor() =>
        CommitIdentity.FromExecutionContext(_executionContext);

    // ==================== Data type (compound) tools ====================

    /// <summary>
    /// True when the range is an XSD datatype (scalar property) rather than a compound
    /// Data Type name. Post-normalisation a scalar is always a CURIE
    /// (<c>xsd:string</c>…) or a full XSD URI; anything else is a compound Data Type name.
    /// An empty range counts as scalar.
    /// </summary>
    private static bool IsXsdRange(string range) =>
        string.IsNullOrWhiteSpace(range)
        || range.StartsWith("xsd:", StringComparison.OrdinalIgnoreCase)
        || range.Contains("XMLSchema#", StringComparison.OrdinalIgnoreCase);

    /// <summary>Splits a comma-separated tool parameter into trimmed fields.</summary>
    private static IReadOnlyList<string> ParseDomainList(string csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? []
            : csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The last <c>:</c>-segment of a CURIE or URI — the tools' local-name convention;
    /// <c>"none"</c> for an empty value. Same convention as <see cref="FormatFieldType"/>.
    /// </summary>
    private static string ExtractLocalName(string uri)
    {
        // Null and empty both give "none". A whitespace-only value is not caught here and falls
        // through to the colon search.
        if (string.IsNullOrEmpty(uri))
            return "none";

        // Splits at the last colon: "xsd:string" gives "string", and "Pump", which has no colon,
        // comes back unchanged. A full XSD URI would give everything after its scheme colon, which
        // is why FormatFieldType handles the XMLSchema# form before falling back here.
        var colon = uri.LastIndexOf(':');
        return colon < 0 ? uri : uri[(colon + 1)..];
    }

    /// <summary>
    /// Builds a display form for a field's type. The XSD namespace form is rewritten to a CURIE,
    /// and anything else is reduced to its last colon segment.
    /// </summary>
    private static string FormatFieldType(string typeUri)
    {
        // Searches for the XSD namespace marker without regard to case, and the text after the
        // marker becomes the CURIE suffix. A URI ending in XMLSchema#dateTime yields
        // "xsd:dateTime". Without the marker, ExtractLocalName gives "double" for "xsd:double" and
        // "Pump" for "urn:x:Pump".
        var xsd = typeUri.IndexOf("XMLSchema#", StringComparison.OrdinalIgnoreCase);
        return xsd >= 0
            ? "xsd:" + typeUri[(xsd + "XMLSchema#".Length)..]
            : ExtractLocalName(typeUri);
    }
    /// <summary>
    /// Iterator: a new AIFunction is created for each method every time the sequence is enumerated.
    /// The tool name comes from nameof, so renaming one of these methods renames the tool the model
    /// calls.
    /// </summary>
    private IEnumerable<AITool> GetDataTypeTools()
    {
        yield return AIFunctionFactory.Create(DefineOntologyDataTypes, nameof(DefineOntologyDataTypes));
        yield return AIFunctionFactory.Create(UpdateOntologyDataTypes, nameof(UpdateOntologyDataTypes));
        yield return AIFunctionFactory.Create(RemoveOntologyDataTypes, nameof(RemoveOntologyDataTypes));
    }

    /// <summary>
    /// Creates data types in one batch. Entries map one-to-one onto AddDataTypeRequest in array
    /// order. Fields and the time-axis field are forwarded exactly as the caller wrote them, with
    /// no lookup or resolution done in this method.
    /// </summary>
    [Description(@"Define one or more Data Types (compound value classes) in the domain ontology — ALWAYS an
array, even for a single Data Type. A Data Type groups existing first-class Properties into
a named, reusable compound shape (e.g. 'TVQ' with fields Timestamp/Value/Quality) that
another Property's range can then reference — see the 'range' parameter on
DefineOntologyProperties. Every field must already exist as a Property (call
DefineOntologyProperties first) — Data Types LINK existing Properties, they never define
fields inline. The whole array is applied as ONE commit.

ALL-OR-NOTHING: if any item is rejected (e.g. it already exists, or a field does not
resolve to an existing Property), NOTHING is committed and the error names the failing item
by its ARRAY INDEX. Fix that element and resend the whole array.")]
    private async Task<string> DefineOntologyDataTypes(
        [Description("Domain name — the batch is scoped to this ONE domain; all items land in it.")]
        string domain,
        [Description(@"Array of Data Type definitions. Each entry has:
- name (string, required): local name for the new Data Type (e.g. 'TVQ').
- fields (string[] OR comma-separated string, required): local names (or full URIs) of
  EXISTING Properties to link as fields, IN FIELD ORDER — the array index IS the
  persisted field order (e.g. 'Timestamp,Value,Quality').
- label (string, optional): human-readable label. Defaults to name.
- comment (string, optional): description of this Data Type.
- timeAxisField (string, optional): the ONE field (from 'fields') that is this Data
  Type's time axis — given as a local name OR a full URI, exactly like 'fields'
  entries. Must name a dateTime field; omit for none.")]
        DataTypeEntry[] dataTypes)
    {
        // Label falls back to Name only when it is null. {Name "TVQ", Label null} sends the label
        // "TVQ", while an explicit empty label stays empty because ?? does not replace it.
        var requests = dataTypes.Select(d =>
            new AddDataTypeRequest(d.Name, d.Label ?? d.Name, d.Comment, d.Fields,
                d.TimeAxisField)).ToList();

        // Arguments are evaluated left to right, so ResolveBranch runs before ResolveAuthor, and a
        // session with no selected branch fails on the branch before any identity lookup. Both run
        // before any scope is opened or any command is sent.
        var command = new AddDomainDataTypesCommand(domain, ResolveBranch(), ResolveAuthor(), requests);
        // Report against the requested names, in order.
        return await SendBatchCommand(command,
            [.. dataTypes.Select(d => d.Name)],
            action: "created",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Updates data types. Unlike the create path, Label is not defaulted to Name and Comment is
    /// not read back, so a null in either is forwarded as null inside UpdateDataTypeApiRequest. The
    /// tool text documents that null as clearing the stored value.
    /// </summary>
    [Description(@"Update one or more existing Data Types in the domain ontology — ALWAYS an array, even for a
single Data Type. The whole array is applied as ONE commit.

Each item's 'fields' is a FULL REPLACEMENT of the field roster (mirroring the create body)
— provide the complete desired field list, in order; a field omitted from the list is
dropped. Label and Comment are ALSO a full replacement, not a merge — they are NOT read
from the existing Data Type, so omitting either CLEARS it. No read tool currently returns a
Data Type's label/comment, so to preserve them across an edit you must track the value you
last set yourself and pass it again here. The Data Type's name/URI cannot be changed.

ALL-OR-NOTHING: if any item is rejected (e.g. it does not exist, or a field does not
resolve to an existing Property), NOTHING is committed and the error names the failing item
by its ARRAY INDEX.")]
    private async Task<string> UpdateOntologyDataTypes(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description(@"Array of Data Type updates. Each entry has:
- name (string, required): local name of the Data Type to update (e.g. 'TVQ').
- fields (string[] OR comma-separated string, required): the FULL replacement field
  roster, in order (the array index IS the persisted field order).
- label (string, optional): new label. REPLACES the existing label — omitting it
  clears the label (no merge).
- comment (string, optional): new description. REPLACES the existing comment —
  omitting it clears the comment (no merge).
- timeAxisField (string, optional): the ONE field (from 'fields') that is the time
  axis — a local name OR a full URI, like 'fields'. Must name a dateTime field. FULL
  REPLACEMENT — omitting it clears the axis.")]
        DataTypeUpdateEntry[] dataTypes)
    {
        // The data type's name stays outside the request and pairs each update with its target.
        // The request holds only replaceable values, which is why the name cannot be changed
        // through this tool.
        var items = dataTypes.Select(d => new DataTypeUpdateItem(d.Name,
            new UpdateDataTypeApiRequest(d.Label, d.Comment, d.Fields, d.TimeAxisField))).ToList();

        // Built and sent like the create batch. The project lambda turns each returned Uri into a
        // local name with UrnHelper.ExtractLocalName, which is a separate helper from the private
        // ExtractLocalName above.
        var command = new UpdateDomainDataTypesCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            [.. dataTypes.Select(d => d.Name)],
            action: "updated",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Removes data types by local name. No per-item mapping is needed, because the same names
    /// array serves as both the command payload and the echo list.
    /// </summary>
    [Description(@"Remove one or more Data Types from the domain ontology — ALWAYS an array, even for a
single Data Type. The whole array is removed as ONE commit. This is permanent.

If any named Data Type is still referenced (a Property's range, or another Data Type's
field), the delete is BLOCKED — nothing in the whole batch is removed, and the error names
the referencing entities so you can detach them first.")]
    private async Task<string> RemoveOntologyDataTypes(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description("Array of local names of the Data Types to remove (e.g. ['TVQ']).")]
        string[] names)
    {
        // The removal result is a list of strings, so the projection has no Uri to show and
        // reports (null, name) for each item.
        var command = new RemoveDomainDataTypesCommand(domain, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names,
            action: "removed",
            project: name => (null, name));
    }

    // ==================== Enum type (code-list) tools ====================

    private IEnumerable<AITool> GetEnumTypeTools()
    {
        // Same three-tool shape as the other groups, with each tool created fresh on every
        // enumeration and named after its method.
        yield return AIFunctionFactory.Create(DefineOntologyEnumTypes, nameof(DefineOntologyEnumTypes));
        yield return AIFunctionFactory.Create(UpdateOntologyEnumTypes, nameof(UpdateOntologyEnumTypes));
        yield return AIFunctionFactory.Create(RemoveOntologyEnumTypes, nameof(RemoveOntologyEnumTypes));
    }

    /// <summary>
    /// Creates enumeration types. KeyType is forwarded as the raw string the caller sent, and this
    /// method performs no check of it or of the member keys. Members go through ToMemberRequests,
    /// which keeps array position as their only order.
    /// </summary>
    [Description(@"Define one or more Enumeration Types (code lists) in the domain ontology — ALWAYS an array,
even for a single enum. An Enumeration Type is a named, reusable closed set of key→label
pairs: the KEY is what flows on the wire (a PLC integer, a boolean flag, a string status
code) and the LABEL is what a human reads. Once defined, a Property picks it up via the
'enumType' parameter on DefineOntologyProperties, which types that property's values by the
code list WITHOUT changing its wire type. The whole array is applied as ONE commit.

Each enum declares ONE key type — integer, long, float, double, boolean or string — up front,
and every member's key must be a valid literal of it. A Property binding the enum must have
that SAME range: an enum annotates a property's type, it never replaces it.

A member has THREE independent fields you must each supply deliberately:
  - key: the wire value, always written as a STRING (""0"", ""true"", ""Running"").
  - name: the code-safe identifier (used as StatusEnum.Cleaning in function bodies).
  - label: optional free display text (""Cleaning-in-Place"").
The name is NOT derived from the label — pick it yourself; a label with spaces or
punctuation has no automatic identifier form.

ALL-OR-NOTHING: if any item is rejected (it already exists, a key is not valid for the
declared key type, a name is not a legal identifier, or two members share a name or key),
NOTHING is committed and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> DefineOntologyEnumTypes(
        [Description("Domain name — the batch is scoped to this ONE domain; all items land in it.")]
        string domain,
        [Description(@"Array of Enumeration Type definitions. Each entry has:
- name (string, required): local name for the new enum (e.g. 'StatusEnum').
- keyType (string, required): 'integer', 'long', 'float', 'double', 'boolean' or 'string'
  — the type EVERY member's key carries. Declared once for the whole enum; it cannot vary
  per member.
- members (array, required): the code list IN ORDER — the array index IS the persisted
  member order. Each member is {key, name, label?}: key is the wire value AS A STRING
  (""0"" / ""true"" / ""Running""), name is a legal identifier unique within this enum, label
  is optional display text. May be empty ('declared, no members yet').
- label (string, optional): human-readable label for the enum. Defaults to name.
- comment (string, optional): description of this enum.")]
        EnumTypeEntry[] enumTypes)
    {
        // Label defaults to Name only when it is null. A null members list becomes an empty one in
        // ToMemberRequests, which matches the "declared, no members yet" case in the tool text.
        var requests = enumTypes.Select(e =>
            new AddEnumTypeRequest(
                e.Name,
                e.Label ?? e.Name,
                e.Comment,
                e.KeyType,
                ToMemberRequests(e.Members))).ToList();

        // Created enums are reported by the local name taken from each returned Uri, next to the
        // requested names collected from the entries in their original order.
        var command = new AddDomainEnumTypesCommand(domain, ResolveBranch(), ResolveAuthor(), requests);
        return await SendBatchCommand(command,
            [.. enumTypes.Select(e => e.Name)],
            action: "created",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Updates enumeration types. KeyType and the mapped members go into the same request, so a
    /// key-type change always arrives with the member list it types. Label and Comment are
    /// forwarded raw, nulls included.
    /// </summary>
    [Description(@"Update one or more existing Enumeration Types in the domain ontology — ALWAYS an array,
even for a single enum. The whole array is applied as ONE commit.

'members' AND 'keyType' are a FULL REPLACEMENT — provide the complete desired member list,
in order, together with the key type they are literals of; a member omitted from the list
is dropped. They travel together because a key type and the keys it types cannot be edited
half-apart. Label and Comment are ALSO a full replacement: omitting either CLEARS it. Call
GetOntologyEnumType first if you need the current values to preserve. The enum's name/URI
cannot be changed.

Changing the key type of an enum a Property already binds will make that Property's range
disagree with it — retype the Property in the same session, or validation will report the
mismatch.

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the
failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateOntologyEnumTypes(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description(@"Array of Enumeration Type updates. Each entry has:
- name (string, required): local name of the enum to update (e.g. 'StatusEnum').
- keyType (string, required): 'integer', 'long', 'float', 'double', 'boolean' or 'string'.
  FULL REPLACEMENT.
- members (array, required): the FULL replacement code list, in order. Each member is
  {key, name, label?} with key AS A STRING.
- label (string, optional): new label. REPLACES the existing label — omitting it clears it.
- comment (string, optional): new description. REPLACES the existing comment.")]
        EnumTypeUpdateEntry[] enumTypes)
    {
        // The name again sits beside the request rather than inside it. ToMemberRequests copies
        // only key, name and label for each member, with no order field.
        var items = enumTypes.Select(e => new EnumTypeUpdateItem(e.Name,
            new UpdateEnumTypeApiRequest(e.Label, e.Comment, e.KeyType,
                ToMemberRequests(e.Members)))).ToList();

        var command = new UpdateDomainEnumTypesCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            [.. enumTypes.Select(e => e.Name)],
            action: "updated",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Removes enumeration types by local name. The batch helper echoes those names in the order
    /// given.
    /// </summary>
    [Description(@"Remove one or more Enumeration Types from the domain ontology — ALWAYS an array, even for
a single enum. The whole array is removed as ONE commit. This is permanent.

If any named enum is still bound by a Property — either as that Property's value type or
as the type of one pinned field of a compound-valued Property — the delete is BLOCKED:
nothing in the whole batch is removed, and the error names the referencing Properties so
you can unbind them first.")]
    private async Task<string> RemoveOntologyEnumTypes(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description("Array of local names of the Enumeration Types to remove (e.g. ['StatusEnum']).")]
        string[] names)
    {
        // The enum removal result is projected to (null, name), the same as the other removals, so
        // no Uri appears in the reply.
        var command = new RemoveDomainEnumTypesCommand(domain, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names,
            action: "removed",
            project: name => (null, name));
    }

    /// <summary>
    /// Maps the agent's member entries onto the member requests the command takes. No
    /// order is sent: the array itself is the order. A missing list maps to no members.
    /// </summary>
    internal static IReadOnlyList<EnumMemberRequest> ToMemberRequests(
        IReadOnlyList<EnumMemberEntry>? members) =>
        (members ?? []).Select(m => new EnumMemberRequest(m.Key, m.Name, m.Label)).ToList();
    /// <summary>
    /// The function tools follow the same pattern: define, update and remove, each registered under
    /// its method name.
    /// </summary>
    private IEnumerable<AITool> GetFunctionTools()
    {
        yield return AIFunctionFactory.Create(DefineOntologyFunctions, nameof(DefineOntologyFunctions));
        yield return AIFunctionFactory.Create(UpdateOntologyFunctions, nameof(UpdateOntologyFunctions));
        yield return AIFunctionFactory.Create(RemoveOntologyFunctions, nameof(RemoveOntologyFunctions));
    }

    /// <summary>
    /// Creates functions. FunctionToolSupport builds the parameters and the output, and the domain
    /// name is passed alongside each type so that, per the tool text, a bare Data Type name is read
    /// in this domain. Every created function is sent with a null Library.
    /// </summary>
    [Description(@"Define one or more functions (fno:Function) in the domain ontology — ALWAYS an array, even
for a single function. A function is a named calculation with typed parameters, a single
typed output, and a C# implementation body, bound by instance-map Calculated property
strategies (functionUri). Each parameter/output type accepts an XSD CURIE (e.g. 'xsd:double')
or a Data Type's full URI (see GetOntologyNode) — a bare local Data Type name is resolved in
THIS domain's namespace only; pass the full URI for a Data Type declared in an imported
library. The whole array is applied as ONE commit.

ALL-OR-NOTHING: if any item is rejected (e.g. it already exists, a type does not resolve, or
the implementation body is empty), NOTHING is committed and the error names the failing item
by its ARRAY INDEX. Fix that element and resend the whole array.

NAMES: input names are C# identifiers (letter or _ first, then letters, digits, _), not a
reserved C# keyword, not 'anchor'. Output names use letters, digits, _ and - only (O-F6).")]
    private async Task<string> DefineOntologyFunctions(
        [Description("Domain name — the batch is scoped to this ONE domain; all items land in it.")]
        string domain,
        [Description(@"Array of function definitions. Each entry has: name (required), outputName (required),
outputType (required — XSD CURIE or Data Type name/URI), implementationBody (required —
C# method-body statements only), parameters (optional ordered input list; omit or pass
an empty array for a zero-input function), label (optional, defaults to name), comment
(optional), anchor (optional — local name of the input parameter whose Timestamp the
output Timestamp tracks, for multi-row functions).")]
        FunctionEntry[] functions)
    {
        // The implementation body is wrapped as it is, and this method does not inspect or trim
        // it. The anchor goes through BuildAddAnchor, the create-time variant.
        var requests = functions.Select(f => new AddFunctionRequest(
            Name: f.Name,
            Label: f.Label ?? f.Name,
            Comment: f.Comment,
            Library: null!,
            Parameters: FunctionToolSupport.BuildParameters(domain, f.Parameters),
            Output: FunctionToolSupport.BuildOutput(domain, f.OutputName, f.OutputType),
            Implementation: new FunctionImplementation(f.ImplementationBody),
            Anchor: FunctionToolSupport.BuildAddAnchor(f.Anchor))).ToList();

        // Same branch-then-author order as every other command here, followed by the usual batch
        // reply keyed by the requested function names.
        var command = new AddDomainFunctionsCommand(domain, ResolveBranch(), ResolveAuthor(), requests);
        return await SendBatchCommand(command,
            [.. functions.Select(f => f.Name)],
            action: "created",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Updates functions. Each optional field maps null to null so the request can keep the stored
    /// value. A null parameter list stays null, while any non-null list, even an empty one, is
    /// rebuilt and sent, which is how an empty array clears every parameter.
    /// </summary>
    [Description(@"Update one or more existing functions in the domain ontology — ALWAYS an array, even for a
single function. This is a FULL RE-EMIT of any collection you supply: providing parameters
REPLACES the whole parameter list wholesale (omit it to leave the existing parameters
unchanged; pass an empty array to clear to zero parameters). outputName and outputType must
be supplied TOGETHER to replace the output — omit both to leave the existing output
unchanged. Pass anchor="""" to CLEAR a previously-set anchor (back to single-row); omit anchor
to leave it unchanged. The whole array is applied as ONE commit.

ALL-OR-NOTHING: if any item is rejected (e.g. it does not exist, or a type does not resolve),
NOTHING is committed and the error names the failing item by its ARRAY INDEX.

NAMES: input names are C# identifiers (letter or _ first, then letters, digits, _), not a
reserved C# keyword, not 'anchor'. Output names use letters, digits, _ and - only (O-F6).")]
    private async Task<string> UpdateOntologyFunctions(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description(@"Array of function updates. Each entry has: name (required — the function to update),
label, comment, outputName, outputType, implementationBody, parameters, anchor — all
optional and null-means-keep (mirroring the create body's field meanings).")]
        FunctionUpdateEntry[] functions)
    {
        // Output always passes through BuildOutput, even when outputName and outputType are both
        // null, so the builder decides whether that pair means keep or replace. The anchor uses
        // BuildUpdateAnchor rather than the create variant, because an update must tell an omitted
        // anchor apart from an empty string.
        var items = functions.Select(f => new FunctionUpdateItem(
            f.Name,
            new UpdateFunctionRequest(
                Label: f.Label,
                Comment: f.Comment,
                Library: null,
                Parameters: f.Parameters is null ? null : FunctionToolSupport.BuildParameters(domain, f.Parameters),
                Output: FunctionToolSupport.BuildOutput(domain, f.OutputName, f.OutputType),
                Implementation: f.ImplementationBody is null ? null : new FunctionImplementation(f.ImplementationBody),
                Anchor: FunctionToolSupport.BuildUpdateAnchor(f.Anchor)))).ToList();

        // Updated functions are reported with the local name extracted from each returned Uri, in
        // the order of the requested names.
        var command = new UpdateDomainFunctionsCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            [.. functions.Select(f => f.Name)],
            action: "updated",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Removes functions by local name. The reply echoes each requested name, with no Uri.
    /// </summary>
    [Description(@"Remove one or more functions from the domain ontology — ALWAYS an array, even for a single
function. The whole array is removed as ONE commit. This is permanent.

If any named function is still referenced by an instance-map Calculated strategy, the delete
is BLOCKED — nothing in the whole batch is removed, and the error names the referencing
instance maps so you can detach those bindings first.")]
    private async Task<string> RemoveOntologyFunctions(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description("Array of local names of the functions to remove (e.g. ['FahrenheitToCelsius']).")]
        string[] names)
    {
        var command = new RemoveDomainFunctionsCommand(domain, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names,
            action: "removed",
            project: name => (null, name));
    }

    /// <summary>
    /// The node-type tools: define, update and remove, registered under their method names.
    /// </summary>
    private IEnumerable<AITool> GetNodeTools()
    {
        yield return AIFunctionFactory.Create(DefineOntologyNodes, nameof(DefineOntologyNodes));
        yield return AIFunctionFactory.Create(UpdateOntologyNodes, nameof(UpdateOntologyNodes));
        yield return AIFunctionFactory.Create(RemoveOntologyNodes, nameof(RemoveOntologyNodes));
    }

    /// <summary>
    /// Creates node types. Select followed by ToList keeps the caller's array order, which the
    /// parents-before-children rule in the tool text relies on. Properties are forwarded as
    /// written, and the per-property pins go through PropertyPinsWire.Read.
    /// </summary>
    [Description(@"Define one or more node types (classes) in the domain ontology — ALWAYS an array, even for a
single type. Creates an owl:Class entry per item in the domain's ontology.jsonld. Use this to
introduce entity types like 'Pump', 'CoolingTower', or 'Site'. The whole array is applied as
ONE commit: pass every type you want in one call rather than calling this repeatedly.

Items are created in the order supplied and each one sees the ones before it, so PUT PARENTS
BEFORE CHILDREN — a type may name a parent created earlier in the same array.

Optionally attach EXISTING properties to a new type via that item's 'properties': an entity
type DECLARES which properties it carries (the class-owned attachment model), so this is how
you say ""give the Filler a bottles-per-minute property"" from the type side.

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the failing
item by its ARRAY INDEX. Fix that element and resend the whole array.

Do NOT use this for A-Box instances — use AddInstanceMapDefinitions for that.")]
    private async Task<string> DefineOntologyNodes(
        [Description("Domain name — the batch is scoped to this ONE domain; all items land in it.")]
        string domain,
        [Description(@"Array of node-type definitions. Each entry has:
- name (string, required): PascalCase local name (e.g. 'Pump'). The full URN is generated.
- label (string, optional): human-readable label. Defaults to name.
- parentName (string, optional): local name of the parent type to subclass — may be a type
  created EARLIER IN THIS SAME ARRAY. Omit to root at NodeBase. A parent from a LIBRARY
  uses its prefixed form ('isa95-equipment:Unit') and requires that library to be
  imported into the domain (AddDomainImport); otherwise the item is rejected with
  Library.MissingImport.
- comment (string, optional): description of this node type.
- properties (string[] OR comma-separated string, optional): local names (or full URIs) of
  EXISTING properties to attach to this type in the same commit — one class-side
  owl:Restriction per property. The type DECLARES what it carries; a property may be
  attached to any number of types. Library-imported properties attach directly (pass the
  full URI, or a local name resolved in the import closure) — the library file is never
  modified. Omit for a type with no properties yet.
  A Defer property may be attached; pin open leaves on it (fieldTypeOverrides) or the type (propertyPins), or O-B23 fails.
- propertyPins (object, optional): {""Running"": {""Value"": ""xsd:boolean""}} per used property; """" = its own union.
- isAbstract (bool, optional, default false): true marks this type derivation-only — it
  declares shape for subtypes to inherit but can never itself be instantiated in an
  instance map (only a concrete subtype can). ListOntologyNodes marks abstract types so
  you can tell them apart from instantiable ones.")]
        EntityTypeEntry[] nodes)
    {
        // Label falls back to Name when it is null. A null ParentName is forwarded as null, which
        // the tool text treats as rooting the type at NodeBase.
        var requests = nodes.Select(n =>
            new AddEntityTypeRequest(n.Name, n.Label ?? n.Name, n.Comment, n.ParentName,
                n.Properties, n.IsAbstract, PropertyPinsWire.Read(n.PropertyPins))).ToList();

        // Created node types are echoed by their requested names, with each Uri reduced to its
        // local name by UrnHelper.
        var command = new AddDomainEntityTypesCommand(domain, ResolveBranch(), ResolveAuthor(), requests);
        return await SendBatchCommand(command,
            [.. nodes.Select(n => n.Name)],
            action: "created",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Updates node types as partial merges. Every field, properties included, is forwarded as
    /// given, so null means keep and an empty properties list means detach all. Nothing is
    /// defaulted on this path.
    /// </summary>
    [Description(@"Update one or more existing node types in the domain ontology — ALWAYS an array, even for a
single type. The whole array is applied as ONE commit, so a sweeping edit (""relabel these eight
types"") costs one write cycle rather than eight.

Each item is a partial merge: only the fields you supply change. 'properties' is a FULL
REPLACEMENT of that type's DIRECTLY-DECLARED attachments (inherited ones are never affected):
omit it to leave attachments unchanged, or pass an empty array to detach every declared property.

ALL-OR-NOTHING: if any item is rejected (e.g. a type that does not exist), NOTHING is committed
and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateOntologyNodes(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description(@"Array of node-type updates. Each entry has:
- name (string, required): local name of the node type to update (e.g. 'Pump').
- label (string, optional): new label. Omit to leave unchanged.
- comment (string, optional): new description. Omit to leave unchanged.
- parentName (string, optional): new parent node type local name. Omit to leave unchanged.
- properties (string[] OR comma-separated string, optional): FULL-REPLACEMENT list of
  EXISTING property local names (or full URIs, including imported library properties) this
  type declares. Omit to leave the existing attachments unchanged; pass an empty array to
  detach every declared property.
  A Defer property may be attached; pin open leaves on it (fieldTypeOverrides) or the type (propertyPins), or O-B23 fails.
- propertyPins (object, optional; FULL replacement, omit to keep): {""Running"": {""Value"": ""xsd:boolean""}} per used property; """" = its own union.
- isAbstract (bool, optional): new derivation-only flag. Omit to leave unchanged; true
  marks the type never-instantiable (only concrete subtypes can be); false clears it back
  to a concrete, instantiable type.")]
        EntityTypeUpdateEntry[] nodes)
    {
        // PropertyPinsWire.Read is applied the same way as on create. The node name is paired with
        // the request rather than placed inside it.
        var items = nodes.Select(n => new EntityTypeUpdateItem(n.Name,
            new UpdateNodeApiRequest(n.Label, n.Comment, n.ParentName, n.Properties, n.IsAbstract,
                PropertyPinsWire.Read(n.PropertyPins)))).ToList();

        var command = new UpdateDomainEntityTypesCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            [.. nodes.Select(n => n.Name)],
            action: "updated",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Removes node types. The names array is passed through untouched, so the caller's chosen
    /// order, dependents before their dependencies per the tool text, reaches the command
    /// unchanged.
    /// </summary>
    [Description(@"Remove one or more node types from the domain ontology — ALWAYS an array, even for a single
type. The whole array is removed as ONE commit, so tearing down a model costs one write cycle
rather than N. This is permanent.

Removals are applied in the order supplied, so PUT DEPENDENTS BEFORE THEIR DEPENDENCIES.

ALL-OR-NOTHING: if any removal leaves the domain invalid (something still references the type),
NOTHING is removed and the error names what still references it.")]
    private async Task<string> RemoveOntologyNodes(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description("Array of local names of the node types to remove (e.g. ['Pump', 'Valve']).")]
        string[] names)
    {
        // Each removed node type is reported by its requested name alone, through the (null, name)
        // projection.
        var command = new RemoveDomainEntityTypesCommand(domain, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names,
            action: "removed",
            project: name => (null, name));
    }
    /// <summary>
    /// The property tools: define, update and remove.
    /// </summary>
    private IEnumerable<AITool> GetPropertyTools()
    {
        yield return AIFunctionFactory.Create(DefineOntologyProperties, nameof(DefineOntologyProperties));
        yield return AIFunctionFactory.Create(UpdateOntologyProperties, nameof(UpdateOntologyProperties));
        yield return AIFunctionFactory.Create(RemoveOntologyProperties, nameof(RemoveOntologyProperties));
    }

    /// <summary>
    /// Creates properties. For each entry the range is normalised, and a missing range defaults to
    /// xsd:string. IsObjectProperty is derived from whether the normalised range is an XSD
    /// datatype, so a compound Data Type range marks the property as object-valued.
    /// </summary>
    [Description(@"Define one or more datatype properties in the domain ontology — ALWAYS an array, even for a
single property. Creates an owl:DatatypeProperty entry per item for attribute-style values
like 'serialNumber' (string), 'capacity' (double), or 'installedDate' (dateTime). The whole
array is applied as ONE commit: pass every property you want in one call rather than calling
this repeatedly.

Do NOT use this for typed connections between node types — use DefineOntologyRelationships
for that.

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the failing
item by its ARRAY INDEX. Fix that element and resend the whole array.")]
    private async Task<string> DefineOntologyProperties(
        [Description("Domain name — the batch is scoped to this ONE domain; all items land in it.")]
        string domain,
        [Description(@"Array of property definitions. Each entry has:
- name (string, required): PascalCase local name (e.g. 'SerialNumber').
- label (string, optional): human-readable label. Defaults to name.
- attachToTypes (string[] OR comma-separated string, optional): local names (or full
  URIs) of EXISTING entity types to attach this new property to in the same commit — one
  class-side owl:Restriction per type. The entity type DECLARES which properties it
  carries; omit for an unattached property.
  A Defer property may be attached. Pin each open leaf here (fieldTypeOverrides, e.g. {""Value"": ""xsd:double""}) or per type (propertyPins), or O-B23 fails.
- range (string, optional): an XSD datatype CURIE — one of 'xsd:string' (default),
  'xsd:boolean', 'xsd:integer', 'xsd:int', 'xsd:long', 'xsd:float', 'xsd:double',
  'xsd:dateTime'. ALWAYS write the 'xsd:' prefix — never the ontology's own prefix
  ('plant:string' is invalid); a bare name ('string') is normalised to 'xsd:'. OR
  the local name of an existing Data Type (compound, e.g. 'TVQ') to give this property
  a compound value. The range is NEVER an entity type: a value whose fields are sourced
  independently is a Data Type, sourced with the Composed strategy (CompositeStrategy).
  For a compound field-pin range this is the BASE compound local
  name — pair with fieldTypeOverrides.
- comment (string, optional): description of this property.
- rangeUnion (string[] OR comma-separated string, optional): two or more XSD CURIEs for a
  value-type union ('One of' mode) instead of a single fixed range. A single-member list
  collapses to a plain range. Mutually exclusive with fieldTypeOverrides.
- fieldTypeOverrides (object, optional): compound field pins keyed by BARE field local
  name (e.g. {""Value"": ""xsd:double""}).
- subPropertyOf (string, optional): local name of an existing base property this
  specializes (rdfs:subPropertyOf). Omit for none.
- enumType (string, optional): local name of an existing Enumeration Type (code list)
  whose keys type this property's values. The 'range' stays the plain xsd type it
  would otherwise be and MUST equal that enum's declared key type — an enum annotates
  the range, it never replaces it, so the wire values are unchanged and only the
  DISPLAY resolves to labels. Define the enum first with DefineOntologyEnumTypes.
  Mutually exclusive with fieldEnumOverrides.
- fieldEnumOverrides (object, optional): the compound-pin twin of enumType — binds
  PINNED fields to enums, keyed by the same BARE field local name as
  fieldTypeOverrides (e.g. {""Value"": ""StatusEnum""}). Every key here must also appear
  in fieldTypeOverrides, pinned to that enum's key type.
- defaultConfig (object, optional): class-level default sourcing strategy for this
  property's value (issue #1183) — the fallback used when an instance's own instance
  map authors no strategy for this property. Has:
  - type (string, required): 'StaticStrategy' (fixed value, uses value),
    'BoundStrategy' (live-bound to a connector binding path, uses bindingPath),
    'CalculatedStrategy' (computed via a function, uses functionUri + arguments), or
    'NullStrategy' (no default). 'ReferenceStrategy' is NOT supported at this class
    level — a class-level default has no ""the whole class aliases this one instance""
    semantics the way a per-instance ReferenceStrategy does; a CalculatedStrategy
    argument can still target another node via its own propertyRef + instanceUri
    (see below).
  - value (for StaticStrategy): the fixed default value.
  - bindingPath (for BoundStrategy): the connector binding path this property's
    default streams from. Same format as AddInstanceMapDefinitions's bindingPath
    field — slash-delimited segments starting with the connector's instance id, never
    a 'scheme://' URI.
  - functionUri (for CalculatedStrategy): local name, CURIE, or full URI of the
    calculation function.
  - arguments (for CalculatedStrategy): list of the function's bound arguments. Each
    entry has: type ('literal' — uses value, or 'propertyRef' — uses propertyUri),
    parameter (the function parameter name, or its full predicate URI), value (for
    'literal'), propertyUri (for 'propertyRef' — local name, CURIE, or full URI),
    instanceUri (optional, for 'propertyRef' only — a FIXED, ABSOLUTE instance URI
    that makes this ONE shared instance the source for EVERY instance of the type,
    not a per-instance reference; omit for the same-entity reference), order (int,
    argument position).
  Omit for no class-level default.")]
        PropertyEntry[] properties)
    {
        // Worked cases: "double" becomes "xsd:double", counts as scalar and gives IsObjectProperty
        // false. "TVQ" stays "TVQ", fails IsXsdRange and gives true. A range that is still null
        // after normalising is scalar to IsXsdRange and is sent as xsd:string, so the flag and the
        // range agree.
        var requests = properties.Select(p =>
        {
            // A bare known XSD name becomes its CURIE; anything that is not an XSD range
            // is a compound Data Type name.
            var range = XsdTypes.NormalizeBareDatatypeName(p.Range);

            // AttachToTypes null becomes an empty list on create, unlike the update path, where
            // null is kept to mean leave the attachments alone. Each union member is normalised,
            // so ["double", "xsd:int"] goes out as ["xsd:double", "xsd:int"], and a null union
            // stays null.
            return new AddPropertyRequest(
                Name: p.Name,
                Label: p.Label ?? p.Name,
                Comment: p.Comment,
                AttachToTypes: p.AttachToTypes ?? [],
                Range: range ?? "xsd:string",
                IsObjectProperty: !IsXsdRange(range),
                DefaultConfig: p.DefaultConfig,
                // Pin keys are the BARE Data Type field names the caller writes
                // (e.g. {"Value": "xsd:double"}); only the values are normalised.
                FieldTypeOverrides: NormalizeFieldTypeOverrides(p.FieldTypeOverrides),
                SubPropertyOf: p.SubPropertyOf,
                RangeUnion: NormalizeRangeUnion(p.RangeUnion),
                EnumType: p.EnumType,
                FieldEnumOverrides: p.FieldEnumOverrides);
        }).ToList();

        // Created properties are reported by requested name in array order, with each returned Uri
        // shortened through UrnHelper.
        var command = new AddDomainPropertiesCommand(domain, ResolveBranch(), ResolveAuthor(), requests);
        return await SendBatchCommand(command,
            [.. properties.Select(p => p.Name)],
            action: "created",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Updates properties as partial merges. The range is normalised only when one is supplied, and
    /// IsObjectProperty is sent only together with a new range, so a new range always brings its
    /// matching flag.
    /// </summary>
    [Description(@"Update one or more existing datatype properties in the domain ontology — ALWAYS an array,
even for a single property. The whole array is applied as ONE commit, so a sweeping edit
(""relabel these eight properties"") costs one write cycle rather than eight.

Each item is a partial merge: only the fields you supply change. 'attachToTypes' is a FULL
REPLACEMENT of that property's directly-declared attachments: omit it to leave attachments
unchanged, or pass an empty array to detach from every entity type.

ALL-OR-NOTHING: if any item is rejected (e.g. a property that does not exist), NOTHING is
committed and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateOntologyProperties(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description(@"Array of property updates. Omit any optional field to leave it unchanged. Each entry has:
- name (string, required): local name of the property to update (e.g. 'SerialNumber').
- label (string, optional): new label.
- attachToTypes (string[] OR comma-separated string, optional): FULL-REPLACEMENT list of
  entity type local names (or full URIs) this property attaches to. Empty array detaches
  from every type.
  A Defer property may be attached. Pin each open leaf here (fieldTypeOverrides, e.g. {""Value"": ""xsd:double""}) or per type (propertyPins), or O-B23 fails.
- range (string, optional): new range (see DefineOntologyProperties).
- comment (string, optional): new description.
- rangeUnion (string[] OR comma-separated string, optional): new value-type union
  members.
- fieldTypeOverrides (object, optional): new compound field pins.
- subPropertyOf (string, optional): new rdfs:subPropertyOf base-property local name.
  Empty string clears it.
- enumType (string, optional): new Enumeration Type binding, as a local name. Empty
  string unbinds. CAUTION: sending a new 'range' WITHOUT an enumType also unbinds —
  re-supply both to retype and rebind in one call.
- fieldEnumOverrides (object, optional): new per-field enum bindings for a compound
  pin.
- defaultConfig (object, optional): new class-level default sourcing strategy (see
  DefineOntologyProperties for the shape). A non-null value REPLACES the
  existing one entirely.
- clearDefaultConfig (bool, default false): true removes the existing DefaultConfig,
  regardless of defaultConfig on this item.")]
        PropertyUpdateEntry[] properties)
    {
        // Trace: range "TVQ" sends IsObjectProperty true, and range "int" becomes "xsd:int" and
        // sends false. With no range, null is sent for both Range and IsObjectProperty.
        var items = properties.Select(p =>
        {
            // Same range dispatch as Create. When a new range is supplied, also update the
            // IsObjectProperty flag; with no range, the flag is left unchanged.
            var normalized = XsdTypes.NormalizeBareDatatypeName(p.Range);

            // AttachToTypes is passed as null when omitted, unlike on create. DefaultConfig and
            // ClearDefaultConfig are both sent, and per the tool text the clear flag wins over a
            // supplied config.
            return new PropertyUpdateItem(p.Name, new UpdatePropertyApiRequest(
                Label: p.Label,
                Comment: p.Comment,
                AttachToTypes: p.AttachToTypes,
                Range: normalized,
                IsObjectProperty: normalized != null ? !IsXsdRange(normalized) : null,
                // Pin keys are the BARE Data Type field names — see Create above.
                FieldTypeOverrides: NormalizeFieldTypeOverrides(p.FieldTypeOverrides),
                SubPropertyOf: p.SubPropertyOf,
                RangeUnion: NormalizeRangeUnion(p.RangeUnion),
                EnumType: p.EnumType,
                FieldEnumOverrides: p.FieldEnumOverrides,
                DefaultConfig: p.DefaultConfig,
                ClearDefaultConfig: p.ClearDefaultConfig));
        }).ToList();

        // Updated properties are echoed by their requested names, paired with the local name of
        // each returned Uri.
        var command = new UpdateDomainPropertiesCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            [.. properties.Select(p => p.Name)],
            action: "updated",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Removes properties by local name. The names serve as both the payload and the echo list.
    /// </summary>
    [Description(@"Remove one or more datatype properties from the domain ontology — ALWAYS an array, even for
a single property. The whole array is removed as ONE commit. This is permanent.

If any named property is still attached to an entity type, the delete is BLOCKED — nothing
in the whole batch is removed, and the error names the referencing entity types so you can
detach the property from them first.")]
    private async Task<string> RemoveOntologyProperties(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description("Array of local names of the properties to remove (e.g. ['SerialNumber', 'Capacity']).")]
        string[] names)
    {
        // Removed properties are projected to (null, name), since the result holds names only.
        var command = new RemoveDomainPropertiesCommand(domain, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names,
            action: "removed",
            project: name => (null, name));
    }
    /// <summary>Normalises a value-type union list: null in → null out; otherwise each
    /// member goes through the shared <see cref="XsdTypes.NormalizeBareDatatypeName"/> rule
    /// (bare known XSD name → CURIE, CURIE/URI/custom → unchanged).</summary>
    private static IReadOnlyList<string>? NormalizeRangeUnion(IReadOnlyList<string>? rangeUnion) =>
        rangeUnion?.Select(m => XsdTypes.NormalizeBareDatatypeName(m)).ToArray();

    /// <summary>Normalises fieldTypeOverrides Data Type field pins: null in → null out; otherwise
    /// each value goes through the shared <see cref="XsdTypes.NormalizeBareDatatypeName"/> rule (bare
    /// known XSD name → CURIE, CURIE/URI/custom Data Type name → unchanged) while keys are the BARE
    /// Data Type field local names and are taken as-is (no prefix resolution).
    /// </summary>
    private static Dictionary<string, string>? NormalizeFieldTypeOverrides(Dictionary<string, string>? overrides) =>
        overrides?.ToDictionary(kv => kv.Key, kv => XsdTypes.NormalizeBareDatatypeName(kv.Value));

    /// <summary>
    /// The relationship tools: define, update and remove.
    /// </summary>
    private IEnumerable<AITool> GetRelationshipTools()
    {
        yield return AIFunctionFactory.Create(DefineOntologyRelationships, nameof(DefineOntologyRelationships));
        yield return AIFunctionFactory.Create(UpdateOntologyRelationships, nameof(UpdateOntologyRelationships));
        yield return AIFunctionFactory.Create(RemoveOntologyRelationships, nameof(RemoveOntologyRelationships));
    }

    /// <summary>
    /// Creates relationships. Each endpoint, whether a single name or an array, is split into a
    /// plain endpoint and a target list. A missing base type becomes "relates", and the label
    /// defaults to the name.
    /// </summary>
    [Description(@"Define one or more typed relationships between node types in the domain ontology — ALWAYS
an array, even for a single relationship. Creates an owl:Class entry per item encoding
source and target type constraints. The whole array is applied as ONE commit: pass every
relationship you want in one call rather than calling this repeatedly.

baseType names what each relationship DERIVES FROM and accepts any existing relationship,
so a new one can specialize and narrow a shared term (ADR 018) rather than always starting
from a framework root: 'contains' for parent-child containment (e.g., Enterprise contains
Site), 'relates' for peer connections (e.g., Pump connected to Pipe), or a relationship
name such as 'atlas-common:feeds'. Every sourceNodeName/targetNodeName
must already exist — call DefineOntologyNodes first if needed. An endpoint from a LIBRARY
(prefixed form, e.g. 'isa95-equipment:Unit') requires that library to be imported into
the domain (AddDomainImport); otherwise the item is rejected with Library.MissingImport.

sourceNodeName/targetNodeName accept EITHER a single local name or an ARRAY of local names
for a union endpoint that admits any of them (e.g. Enterprise contains an array
[""Site"", ""Area""] means the target can be a Site OR an Area).

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the
failing item by its ARRAY INDEX. Fix that element and resend the whole array.")]
    private async Task<string> DefineOntologyRelationships(
        [Description("Domain name — the batch is scoped to this ONE domain; all items land in it.")]
        string domain,
        [Description(@"Array of relationship definitions. Each entry has:
- name (string, required): camelCase local name - a bare verb ('contains', 'feeds',
  'monitors', 'operates'), or verb+noun when that distinguishes it from a sibling
  ('madeUpOfEquipment', 'assignedAsset'). NEVER name the endpoints: write 'contains',
  not 'EnterpriseContainsSite' - the relationship already declares its source and
  target, and an endpoint-shaped name breaks as soon as an end is a union. The one
  exception: a level of a fixed containment hierarchy is named for its containing
  level ('siteContains', 'areaContains').
- sourceNodeName (string OR string[], required): local name of the source node type, or
  an array of local names for a union endpoint that admits any of them (e.g.
  [""Site"", ""Area""] for enterpriseContains's Target — Enterprise contains a Site OR an
  Area). A single-element array collapses to a plain endpoint.
- targetNodeName (string OR string[], required): same shape as sourceNodeName, for the
  target node type.
- baseType (string, optional): the relationship this one DERIVES FROM. Any existing
  relationship is valid here, not just a fixed pair of categories - a local name, a
  prefixed cross-library form ('atlas-common:feeds'), or a full URN. Naming one
  SPECIALIZES it (ADR 018): the child may narrow Source/Target to subtypes of the
  parent's, and inherits the parent's endpoints and edge-properties where it declares
  none. Prefer narrowing an existing relationship over declaring a parallel new one -
  a query against the parent then covers the child too.
  Two aliases cover the common cases: 'contains' = the atlas:ContainsBase root, the
  base of all containment; 'relates' = the atlas:RelationshipBase root, and the
  default when omitted. The roots may also be named outright ('ContainsBase' /
  'RelationshipBase'). Only real hierarchical containment should sit under contains -
  it drives the isContainment flag and the hierarchy views; flow, monitoring and
  assignment are lateral, so keep the verb in the NAME and leave baseType alone.
  A value naming no existing relationship is REJECTED with Relationship.UnknownBaseType.
- label (string, optional): human-readable label. Defaults to name.
- comment (string, optional): description, stored as rdfs:comment. Omit for none.
- properties (string[] OR comma-separated string, optional): local names of EXISTING
  properties to attach as edge-data on this relationship. Each must already exist —
  call DefineOntologyProperties first if needed. Omit for a plain relationship with no
  edge-data.
  A Defer property may be attached; pin open leaves on it (fieldTypeOverrides) or the type (propertyPins), or O-B23 fails.
- propertyPins (object, optional): {""Running"": {""Value"": ""xsd:boolean""}} per used property; """" = its own union.
- inverseName (string, optional): local name of the inverse direction (e.g.
  'containedIn' for a 'contains' relationship). Emits an inverse owl:ObjectProperty.
  Omit for none (symmetric/directionless).
- isAbstract (bool, optional, default false): true marks this relationship
  derivation-only — it declares shape for subtypes to inherit but can never itself be
  instantiated (only a concrete subtype can, whether as an entity's type or as a
  first-class relationship instance's type). ListOntologyRelationships marks abstract
  relationships so you can tell them apart from instantiable ones.")]
        RelationshipEntry[] relationships)
    {
        var requests = relationships.Select(r =>
        {
            // RelationshipEndpointSplitter.Split returns a pair for each end, and both halves go
            // into the request. A single name and a union therefore reach the command through the
            // same two arguments.
            var (source, sourceTargets) = RelationshipEndpointSplitter.Split(r.SourceNodeName);
            var (target, targetTargets) = RelationshipEndpointSplitter.Split(r.TargetNodeName);
            // A null BaseType is replaced by the alias "relates", the default the tool text
            // documents. Any other value, alias or not, is forwarded unchanged.
            return new AddRelationshipRequest(r.Name, r.BaseType ?? "relates", r.Label ?? r.Name, source, target,
                r.Properties, r.Comment, r.InverseName, sourceTargets, targetTargets, r.IsAbstract,
                PropertyPinsWire.Read(r.PropertyPins));
        }).ToList();

        // Created relationships are reported in requested-name order, with each Uri reduced to its
        // local name.
        var command = new AddDomainRelationshipsCommand(domain, ResolveBranch(), ResolveAuthor(), requests);
        return await SendBatchCommand(command,
            [.. relationships.Select(r => r.Name)],
            action: "created",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Updates relationships. The update request has no base-type slot, so a relationship's base
    /// cannot be changed through this tool. Endpoints are split the same way as on create.
    /// </summary>
    [Description(@"Update one or more existing relationships in the domain ontology — ALWAYS an array, even
for a single relationship. The whole array is applied as ONE commit.

Each item is a partial merge: only the fields you supply change. 'properties' is a FULL
REPLACEMENT of that relationship's edge-properties: omit it to leave them unchanged, or
pass an empty array to clear them all.

sourceNodeName/targetNodeName accept EITHER a single local name or an ARRAY of local names
for a union endpoint (e.g. [""Site"", ""Area""]). TRI-STATE: omit to leave the existing endpoint
unchanged, pass an empty array [] to CLEAR it back to unconstrained, a single name replaces
it with a plain endpoint, 2+ names replace it with a union.

ALL-OR-NOTHING: if any item is rejected (e.g. a relationship that does not exist), NOTHING
is committed and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateOntologyRelationships(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description(@"Array of relationship updates. Each entry has:
- name (string, required): local name of the relationship to update.
- label (string, optional): new label. Omit to leave unchanged.
- sourceNodeName (string OR string[], optional): new source node type local name, or an
  array of local names for a union endpoint (e.g. [""Site"", ""Area""]). Omit to leave the
  existing endpoint (single OR union) unchanged; pass an empty array [] to CLEAR it
  back to unconstrained. A non-empty value here replaces an existing union or single
  endpoint either way.
- targetNodeName (string OR string[], optional): same shape as sourceNodeName, for the
  target node type.
- comment (string, optional): new description. Omit to leave the existing one unchanged.
- properties (string[] OR comma-separated string, optional): FULL-REPLACEMENT list of
  EXISTING property local names to attach as edge-data. Omit to leave the existing
  edge-properties unchanged; pass an empty array to clear them all.
  A Defer property may be attached; pin open leaves on it (fieldTypeOverrides) or the type (propertyPins), or O-B23 fails.
- propertyPins (object, optional; FULL replacement, omit to keep): {""Running"": {""Value"": ""xsd:boolean""}} per used property; """" = its own union.
- inverseName (string, optional): new inverse-direction local name. Omit to leave the
  existing one unchanged; pass """" to CLEAR a previously-set inverse direction.
- isAbstract (bool, optional): new derivation-only flag. Omit to leave unchanged; true
  marks the relationship never-instantiable (only concrete subtypes can be); false
  clears it back to a concrete, instantiable relationship.")]
        RelationshipUpdateEntry[] relationships)
    {
        var items = relationships.Select(r =>
        {
            // The tri-state in the tool text (omit keeps, an empty array clears, names replace) is
            // carried by whatever Split returns for each input. Nothing in this method branches on
            // it.
            var (source, sourceTargets) = RelationshipEndpointSplitter.Split(r.SourceNodeName);
            var (target, targetTargets) = RelationshipEndpointSplitter.Split(r.TargetNodeName);
            // Label, comment, inverse name and the abstract flag are forwarded raw, so null keeps
            // the stored value per the tool text. An empty inverse name reaches the command as an
            // empty string, which the tool text defines as clearing it.
            return new RelationshipUpdateItem(r.Name, new UpdateRelationshipApiRequest(
                r.Label, source, target, r.Properties, r.Comment, r.InverseName, sourceTargets,
                targetTargets, r.IsAbstract, PropertyPinsWire.Read(r.PropertyPins)));
        }).ToList();

        // Updated relationships are echoed by requested name, alongside the local name from each
        // returned Uri.
        var command = new UpdateDomainRelationshipsCommand(domain, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            [.. relationships.Select(r => r.Name)],
            action: "updated",
            project: value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Removes relationships. Like the other removals, it goes through SendBatchCommand and echoes
    /// the requested names in order.
    /// </summary>
    [Description(@"Remove one or more relationships from the domain ontology — ALWAYS an array, even for a
single relationship. The whole array is removed as ONE commit. This is permanent.")]
    private async Task<string> RemoveOntologyRelationships(
        [Description("Domain name — the batch is scoped to this ONE domain.")]
        string domain,
        [Description("Array of local names of the relationships to remove (e.g. ['PumpFeedsTank']).")]
        string[] names)
    {
        // The removal result carries names only, so each item is reported as (null, name).
        var command = new RemoveDomainRelationshipsCommand(domain, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names,
            action: "removed",
            project: name => (null, name));
    }
}
