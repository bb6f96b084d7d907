/*
 * Exposes assistant-callable tools that create, change and remove the vocabulary of a shared
 * library: the library itself, its imports, node types, properties, relationships, Data Types,
 * Enumeration Types and functions. Each write tool turns its loosely shaped input entries into
 * request records. It wraps them in a MediatR command with the library name, the caller's branch
 * and commit author, then sends that command through a fresh DI scope. Batch tools send the whole
 * array as one command and hand the sent names to the dispatcher, so a reported item can be tied
 * back to its input. The provider holds only a scope factory and an execution context, and both
 * are read on every call. GetTools fixes the order in which the tool groups are offered.
 */
using Microsoft.Extensions.AI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Application.Libraries.Imports;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Libraries.DataTypes;
using Selravo.Atlas.Application.V2.Libraries.EnumTypes;
using Selravo.Atlas.Application.V2.Libraries.Functions;
using Selravo.Atlas.Application.V2.Libraries.Nodes;
using Selravo.Atlas.Application.V2.Libraries.Properties;
using Selravo.Atlas.Application.V2.Libraries.Relationships;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Presentation.API.DTOs;
using IsaModels = Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Shared.Model;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Atlas write-side tools that mutate a shared library's .jsonld ontology file
/// via MediatR commands. Admin-only — the user must have pulse:administrator.
/// </summary>
public class LibraryWriteToolProvider : IToolProvider
{
    /// <summary>
    /// This one role gates every tool this provider exposes, through RequiredRole.
    /// </summary>
    private const string AdminRole = "pulse:administrator";

    /// <summary>
    /// The only route to MediatR. A scope is opened from it for each tool call, so scoped handler
    /// dependencies never carry over from one invocation to the next.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Source of both the branch each command targets and the commit identity recorded for it. The
    /// provider keeps no other per-user state, so the same instance can serve different callers.
    /// </summary>
    private readonly IAgentExecutionContext _executionContext;

    /// <summary>
    /// Both dependencies are stored as given and nothing is resolved here. Any problem with the
    /// execution context can therefore only show up later, when a tool resolves the branch or the
    /// author.
    /// </summary>
    public LibraryWriteToolProvider(IServiceScopeFactory scopeFactory, IAgentExecutionContext executionContext)
    {
        _scopeFactory = scopeFactory;
        _executionContext = executionContext;
    }

    /// <summary>
    /// This name identifies the provider, and RequiredRole is what the host checks before exposing
    /// these tools.
    /// </summary>
    public string Name => "LibraryWriteToolProvider";
    /// <summary>
    /// Every tool this provider returns shares this one gate. There is no per-tool role, so a
    /// caller who holds it gets the lifecycle tools and every type tool together.
    /// </summary>
    public string RequiredRole => AdminRole;

    /// <summary>
    /// Each group below is an iterator, and Concat is lazy. AIFunctionFactory.Create therefore runs
    /// only when the host enumerates the result, and enumerating it a second time builds a fresh
    /// set of AITool instances.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        // The order of this concatenation is the order in which the tools are offered: lifecycle
        // first, then nodes, properties, relationships, data types, enum types and functions.
        return GetLifecycleTools()
            .Concat(GetNodeTools())
            .Concat(GetPropertyTools())
            .Concat(GetRelationshipTools())
            .Concat(GetDataTypeTools())
            .Concat(GetEnumTypeTools())
            .Concat(GetFunctionTools());
    }

    // ── Dispatch & identity helpers (extracted to the shared AgentCommandDispatcher) ─────────
    // Thin pass-throughs that keep every library tool method's call-site strings unchanged.

    private Task<string> SendCommand<TValue>(MediatR.IRequest<Result<TValue>> command, Func<TValue, object> mapSuccess)
        => AgentCommandDispatcher.SendCommand(_scopeFactory, command, mapSuccess);

    /// <summary>
    /// itemNames are passed in array order, so a failure reported by array index can be mapped back
    /// to the name the caller sent.
    /// </summary>
    private Task<string> SendBatchCommand<TValue>(
        MediatR.IRequest<Result<IReadOnlyList<TValue>>> command,
        IReadOnlyList<string> itemNames,
        string action,
        Func<TValue, (string? Uri, string LocalName)> project)
        => AgentCommandDispatcher.SendBatchCommand(_scopeFactory, command, itemNames, action, project);

    /// <summary>
    /// Used for commands whose result carries no value. The caller passes the complete success
    /// sentence because there is no returned value to build one from.
    /// </summary>
    private Task<string> SendVoidCommand(MediatR.IRequest<Result> command, string successMessage)
        => AgentCommandDispatcher.SendVoidCommand(_scopeFactory, command, successMessage);

    /// <summary>
    /// Handles a delete that the handler may refuse. A failing Result becomes an ERROR line. A
    /// successful Result is checked for Deleted, and a refusal lists every dependent on a single
    /// comma-separated line. entityLabel and scopeLabel only shape the wording, while name and
    /// scopeName are the values shown in quotes.
    /// </summary>
    private async Task<string> SendDeleteCommand(
        MediatR.IRequest<Result<DeleteOutcome>> command,
        string entityLabel, string name, string scopeLabel, string scopeName)
    {
        // A new DI scope is created for each command, so scoped handler dependencies are created
        // and disposed per tool call. This provider itself holds only the factory.
        using var scope = _scopeFactory.CreateScope();
        // The sender is taken from the new scope rather than from a root provider, so the handler
        // it reaches is built from that scope's services and disposed with it.
        var sender = scope.ServiceProvider.GetRequiredService<MediatR.ISender>();
        // Awaited inside the using block, so the scope stays alive until the handler has
        // completed. Returning the task without awaiting would dispose the scope while the handler
        // may still be running.
        var result = await sender.Send(command);
        // Failures come back as text prefixed "ERROR:" instead of as an exception, so the
        // assistant sees the message and can correct its input.
        if (result.IsFailure)
            return $"ERROR: {result.Error.Message}";

        // Value is read only after IsFailure has been ruled out. The outcome then decides between
        // the success sentence and the refusal text.
        var outcome = result.Value;
        // A refused delete is not a failure. The result succeeds with Deleted false and the
        // blocking dependents listed.
        if (outcome.Deleted)
            return $"Removed {entityLabel} '{name}' from {scopeLabel} '{scopeName}'.";

        // Joined with a comma and a space so the whole refusal fits on one line. The two helpers
        // below put each dependent on its own line instead.
        var dependents = string.Join(", ", outcome.Dependents.Select(d =>
            $"{d.Name} ({d.Kind}/{d.ReferenceType})"));
        // The count picks the singular or plural noun, for example 1 gives "1 dependent: X
        // (Kind/Ref)" and 3 gives "3 dependents: ...".
        return $"ERROR: Cannot remove {entityLabel} '{name}' — still referenced by {outcome.Dependents.Count} {(outcome.Dependents.Count == 1 ? "dependent" : "dependents")}: {dependents}. Detach these first.";
    }

    /// <summary>
    /// Same scope, dispatch and failure handling as SendDeleteCommand, and the success sentence is
    /// identical. Only the refusal differs: a multi-line list under a BLOCKED heading instead of a
    /// one-line ERROR.
    /// </summary>
    private async Task<string> SendGuardedDeleteCommand(
        MediatR.IRequest<Result<DeleteOutcome>> command,
        string entityLabel, string name, string scopeLabel, string scopeName)
    {
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<MediatR.ISender>();
        var result = await sender.Send(command);
        // A handler failure is still reported with the ERROR prefix here. BLOCKED is used only
        // when the command succeeded but reported that nothing was deleted.
        if (result.IsFailure)
            return $"ERROR: {result.Error.Message}";

        var outcome = result.Value;
        if (outcome.Deleted)
            return $"Removed {entityLabel} '{name}' from {scopeLabel} '{scopeName}'.";

        // One dependent per line, shown as "- Kind 'Name' (ReferenceType)".
        var dependents = string.Join("\n", outcome.Dependents.Select(d =>
            $"- {d.Kind} '{d.Name}' ({d.ReferenceType})"));
        // The "BLOCKED:" prefix separates a reference-guarded refusal from an "ERROR:" failure.
        return $"BLOCKED: {entityLabel} '{name}' is still in use and was NOT removed:\n{dependents}\n" +
               $"Detach or remove these references first, then retry.";
    }

    /// <summary>
    /// Variant for removing a whole library. It takes no scope label or scope name, because a
    /// library is not inside another container, so both the success and the refusal name only the
    /// entity. DeleteLibrary routes through this helper.
    /// </summary>
    private async Task<string> SendDeleteOutcomeCommand(
        MediatR.IRequest<Result<DeleteOutcome>> command,
        string entityLabel, string name)
    {
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<MediatR.ISender>();
        // Per-call scope and awaited send, as in the other helpers, so this delete shares no
        // handler state with any other tool invocation.
        var result = await sender.Send(command);
        if (result.IsFailure)
            return $"ERROR: {result.Error.Message}";

        var outcome = result.Value;
        // No scope is named here because the entity being removed is the library itself.
        if (outcome.Deleted)
            return $"Removed {entityLabel} '{name}'.";

        // Same per-line layout as the guarded helper. If Dependents were empty on a refusal, the
        // join would give an empty string and the text would hold only the heading and the retry
        // hint.
        var dependents = string.Join("\n", outcome.Dependents.Select(d =>
            $"- {d.Kind} '{d.Name}' ({d.ReferenceType})"));
        // The wording says "imported" because the only dependents reported for a whole library are
        // the domains and libraries that import it.
        return $"BLOCKED: {entityLabel} '{name}' is still imported and was NOT removed:\n{dependents}\n" +
               $"Detach these imports first, then retry.";
    }

    /// <summary>
    /// Resolved on every call from the current execution context, not cached at construction. A
    /// single provider instance therefore always writes to the caller's active branch.
    /// </summary>
    private string? ResolveBranch() => AgentBranchScope.RequireBranch(_executionContext);

    /// <summary>
    /// The commit author is taken from the same execution context, so each batch is attributed to
    /// the user who invoked the tool.
    /// </summary>
    private CommitIdentity ResolveAuthor() => CommitIdentity.FromExecutionContext(_executionContext);

    /// <summary>
    /// True when the range is empty or an XSD datatype (an <c>xsd:</c> CURIE or an
    /// XMLSchema URI) rather than a compound Data Type reference.
    /// </summary>
    private static bool IsXsdRange(string range)
        => string.IsNullOrWhiteSpace(range)
            || range.StartsWith("xsd:", StringComparison.OrdinalIgnoreCase)
            || range.Contains("XMLSchema#", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Last segment of a URI after the final <c>:</c> — or the whole string when there is
    /// no prefix at all.
    /// </summary>
    private static string ExtractLocalName(string uri)
    {
        // An empty or null input returns the literal "none" instead of an empty string, so a
        // message built from it always has something to show.
        if (string.IsNullOrEmpty(uri)) return "none";
        // LastIndexOf rather than IndexOf, so a multi-colon URN reduces to its final segment. A
        // trailing colon gives an empty result: "xsd:" has its last colon at index 3, and the
        // slice from index 4 is empty.
        var lastColon = uri.LastIndexOf(':');
        // Takes everything after the LAST colon, for example "xsd:double" gives "double" and
        // "urn:a:b:Pump" gives "Pump". A string with no colon is returned whole.
        return lastColon >= 0 ? uri[(lastColon + 1)..] : uri;
    }

    /// <summary>
    /// The full XSD datatype URI as the <c>xsd:</c> CURIE a read tool reports, e.g.
    /// <c>http://www.w3.org/2001/XMLSchema#double</c> → <c>xsd:double</c>.
    /// </summary>
    private static string FormatFieldType(string typeUri)
    {
        // Only the fragment marker is matched, not a full namespace URI, and the match ignores
        // case. Any type URI containing "XMLSchema#" anywhere is therefore treated as an XSD
        // datatype.
        const string XsdBase = "XMLSchema#";
        var hashIndex = typeUri.IndexOf(XsdBase, StringComparison.OrdinalIgnoreCase);
        // For a URI ending in "XMLSchema#double", the slice starts just past the ten-character
        // marker and yields "double", so the result is "xsd:double". Without the marker the
        // local-name rule applies instead, so "urn:x:TVQ" gives "TVQ".
        return hashIndex < 0
            ? ExtractLocalName(typeUri)
            : "xsd:" + typeUri[(hashIndex + XsdBase.Length)..];
    }

    // ── Data Types (compound value classes) ───────────────────────────────────

    private static IReadOnlyList<string> ParseDomainList(string? csv)
        => string.IsNullOrWhiteSpace(csv)
            ? Array.Empty<string>()
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Define, update and remove are yielded in that order. AIFunctionFactory.Create derives each
    /// tool's name and parameter schema from the method itself and its Description attributes, so
    /// renaming a method or editing a description changes what the assistant sees.
    /// </summary>
    private IEnumerable<AITool> GetDataTypeTools()
    {
        // The method group is passed directly, so the created function is bound to this provider
        // instance. Each call runs against this instance's scope factory and execution context.
        yield return AIFunctionFactory.Create(DefineLibraryDataTypes);
        yield return AIFunctionFactory.Create(UpdateLibraryDataTypes);
        yield return AIFunctionFactory.Create(RemoveLibraryDataTypes);
    }

    /// <summary>
    /// Builds one add request per entry and sends every entry as a single
    /// AddLibraryDataTypesCommand. On success, each created item is reported by the local name
    /// taken from the URI the handler returned, so the reported name reflects what was stored, not
    /// only what was sent.
    /// </summary>
    [Description("Define one or more Data Types (compound value classes) in a library — ALWAYS an array,\r\neven for a single Data Type. A Data Type groups existing first-class Properties into a\r\nnamed, reusable compound shape (e.g. 'TVQ' with fields Timestamp/Value/Quality), shared\r\nacross every domain that imports the library. Another Property's range can then reference\r\nit by local name — see the 'range' parameter on DefineLibraryProperties. Every field must\r\nalready exist as a Property (call DefineLibraryProperties first) — Data Types LINK existing\r\nProperties, they never define fields inline. The whole array is applied as ONE commit.\r\n\r\nALL-OR-NOTHING: if any item is rejected (e.g. it already exists, or a field does not\r\nresolve to an existing Property), NOTHING is committed and the error names the failing item\r\nby its ARRAY INDEX. Fix that element and resend the whole array.")]
    private async Task<string> DefineLibraryDataTypes(
        [Description("Library name — the batch is scoped to this ONE library; all items land in it.")] string library,
        [Description(@"Array of Data Type definitions. Each entry has:
- name (string, required): local name for the new Data Type (e.g. 'TVQ').
- fields (string[] OR comma-separated string, required): local names (or full URIs) of
  EXISTING Properties to link as fields, IN FIELD ORDER — the array index IS the
  persisted field order (e.g. 'Timestamp,Value,Quality').
- label (string, optional): human-readable label. Defaults to name.
- comment (string, optional): description of this Data Type.
- timeAxisField (string, optional): the ONE field (from 'fields') that is this Data
  Type's time axis — given as a local name OR a full URI, exactly like 'fields'
  entries. Must name a dateTime field; omit for none.")] DataTypeEntry[] dataTypes)
    {
        // On create, the label defaults to the name when omitted. Fields keep their array order,
        // which becomes the persisted field order.
        var entries = dataTypes.Select(d => new IsaModels.AddDataTypeRequest(
            d.Name, d.Label ?? d.Name, d.Comment, d.Fields, d.TimeAxisField)).ToList();
        // Branch and author are resolved once per batch, so every item lands in the same commit.
        var command = new AddLibraryDataTypesCommand(library, ResolveBranch(), ResolveAuthor(), entries);
        // The names list is built from the input in array order, while the projection reads each
        // returned value's Uri. UrnHelper.ExtractLocalName is used here rather than this class's
        // own ExtractLocalName, so the two cannot be assumed to treat an odd URI the same way.
        return await SendBatchCommand(command,
            dataTypes.Select(d => d.Name).ToList(), "created",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Unlike the create tool, the name travels outside the request body as the key of each update
    /// item. The request carries only label, comment, field roster and time axis, so this method
    /// offers no way to rename a Data Type.
    /// </summary>
    [Description(@"Update one or more existing Data Types in a library — ALWAYS an array, even for a single
Data Type. The whole array is applied as ONE commit.

Each item's 'fields' is a FULL REPLACEMENT of the field roster (mirroring the create body)
— provide the complete desired field list, in order; a field omitted from the list is
dropped. Label and Comment are ALSO a full replacement, not a merge — they are NOT read
from the existing Data Type, so omitting either CLEARS it. No read tool currently returns a
Data Type's label/comment, so to preserve them across an edit you must track the value you
last set yourself and pass it again here. The Data Type's name/URI cannot be changed.

ALL-OR-NOTHING: if any item is rejected (e.g. it does not exist, or a field does not
resolve to an existing Property), NOTHING is committed and the error names the failing item
by its ARRAY INDEX.")]
    private async Task<string> UpdateLibraryDataTypes(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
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
  REPLACEMENT — omitting it clears the axis.")] DataTypeUpdateEntry[] dataTypes)
    {
        // No label default here. A null label or comment is passed through and replaces the stored
        // value, as the tool description states.
        var items = dataTypes.Select(d => new DataTypeUpdateItem(
            d.Name,
            new IsaModels.UpdateDataTypeApiRequest(d.Label, d.Comment, d.Fields, d.TimeAxisField))).ToList();
        // Argument order is library, branch, author, items. Every batch command in this provider
        // uses that same shape, so only the item type changes between them.
        var command = new UpdateLibraryDataTypesCommand(library, ResolveBranch(), ResolveAuthor(), items);
        // "updated" is the verb handed to the dispatcher for its report. The create and remove
        // tools pass "created" or "removed" in the same slot.
        return await SendBatchCommand(command,
            dataTypes.Select(d => d.Name).ToList(), "updated",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Only forwards the names. Checking for references and refusing the whole batch is up to the
    /// command's handler, and this method adds no check of its own before sending.
    /// </summary>
    [Description(@"Remove one or more Data Types from a library — ALWAYS an array, even for a single Data
Type. The whole array is removed as ONE commit. This is permanent.

If any named Data Type is still referenced (a Property's range, or another Data Type's
field), the delete is BLOCKED — nothing in the whole batch is removed, and the error names
the referencing entities so you can detach them first.")]
    private async Task<string> RemoveLibraryDataTypes(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of local names of the Data Types to remove (e.g. ['TVQ']).")] string[] names)
    {
        // The same names array is both the command payload and the itemNames list. Any array index
        // the dispatcher maps back therefore lines up exactly with what the assistant sent.
        var command = new RemoveLibraryDataTypesCommand(library, ResolveBranch(), ResolveAuthor(), names);
        // A removal returns no entity, so the projection has no URI and reports the name as sent.
        return await SendBatchCommand(command, names, "removed", name => (null, name));
    }

    // ── Enum Types (code lists) ─────────────────────────────────────────────

    private IEnumerable<AITool> GetEnumTypeTools()
    {
        // Same define, update, remove order as the other type groups, so the tool list reads
        // consistently from one group to the next.
        yield return AIFunctionFactory.Create(DefineLibraryEnumTypes);
        yield return AIFunctionFactory.Create(UpdateLibraryEnumTypes);
        yield return AIFunctionFactory.Create(RemoveLibraryEnumTypes);
    }

    /// <summary>
    /// Each enum entry becomes an add request with the label defaulted to the name and the key type
    /// passed as the raw string. Keys, member names and duplicates are not checked in this method,
    /// so any rejection comes back through the command result.
    /// </summary>
    [Description(@"Define one or more Enumeration Types (code lists) in a library — ALWAYS an array, even for
a single enum. An Enumeration Type is a named, reusable closed set of key→label pairs: the
KEY is what flows on the wire (a PLC integer, a boolean flag, a string status code) and the
LABEL is what a human reads. Defined in a library, it is shared by every domain that
imports it — which is the usual case for a code list. A Property picks it up via the
'enumType' parameter on DefineLibraryProperties / DefineOntologyProperties, which types
that property's values by the code list WITHOUT changing its wire type. The whole array is
applied as ONE commit.

Each enum declares ONE key type — integer, long, float, double, boolean or string — up front,
and every member's key must be a valid literal of it. A Property binding the enum must have
that SAME range: an enum annotates a property's type, it never replaces it.

A member has THREE independent fields you must each supply deliberately:
  - key: the wire value, always written as a STRING (""0"", ""true"", ""Running"").
  - name: the code-safe identifier (used as StatusEnum.Cleaning in function bodies).
  - label: optional free display text (""Cleaning-in-Place"").
The name is NOT derived from the label — pick it yourself.

ALL-OR-NOTHING: if any item is rejected (it already exists, a key is not valid for the
declared key type, a name is not a legal identifier, or two members share a name or key),
NOTHING is committed and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> DefineLibraryEnumTypes(
        [Description("Library name — the batch is scoped to this ONE library; all items land in it.")] string library,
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
- comment (string, optional): description of this enum.")] EnumTypeEntry[] enumTypes)
    {
        // Enum members go through the shared converter in the ontology provider, so library and
        // domain enums build member requests the same way. Member order is preserved.
        var entries = enumTypes.Select(e => new IsaModels.AddEnumTypeRequest(
            e.Name, e.Label ?? e.Name, e.Comment, e.KeyType, OntologyWriteToolProvider.ToMemberRequests(e.Members))).ToList();
        // Every enum goes into one command, so the handler sees the whole batch at once rather
        // than one enum per call.
        var command = new AddLibraryEnumTypesCommand(library, ResolveBranch(), ResolveAuthor(), entries);
        // Reported like the Data Type tools: the names as sent, plus the local name of each URI
        // the handler returned.
        return await SendBatchCommand(command,
            enumTypes.Select(e => e.Name).ToList(), "created",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Label and comment are passed without defaults, so an omitted value arrives as null. The key
    /// type and the converted member list are always placed in the same request, and the enum name
    /// is kept outside the request as the item key.
    /// </summary>
    [Description(@"Update one or more existing Enumeration Types in a library — ALWAYS an array, even for a
single enum. The whole array is applied as ONE commit.

'members' AND 'keyType' are a FULL REPLACEMENT — provide the complete desired member list,
in order, together with the key type they are literals of; a member omitted from the list
is dropped. They travel together because a key type and the keys it types cannot be edited
half-apart. Label and Comment are ALSO a full replacement: omitting either CLEARS it. Call
GetLibraryEnumType first if you need the current values to preserve.

A library enum may be bound by Properties in ANY importing domain, so changing its key type
can invalidate bindings you cannot see from here — retype deliberately.

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the
failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateLibraryEnumTypes(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of Enumeration Type updates. Each entry has:
- name (string, required): local name of the enum to update (e.g. 'StatusEnum').
- keyType (string, required): 'integer', 'long', 'float', 'double', 'boolean' or 'string'.
  FULL REPLACEMENT.
- members (array, required): the FULL replacement code list, in order. Each member is
  {key, name, label?} with key AS A STRING.
- label (string, optional): new label. REPLACES the existing label — omitting it clears it.
- comment (string, optional): new description. REPLACES the existing comment.")] EnumTypeUpdateEntry[] enumTypes)
    {
        // Key type and members are always sent together in one request, so a key type is never
        // changed apart from the keys it types.
        var items = enumTypes.Select(e => new EnumTypeUpdateItem(
            e.Name,
            new IsaModels.UpdateEnumTypeApiRequest(
                e.Label, e.Comment, e.KeyType, OntologyWriteToolProvider.ToMemberRequests(e.Members)))).ToList();
        var command = new UpdateLibraryEnumTypesCommand(library, ResolveBranch(), ResolveAuthor(), items);
        // Same reporting as the create tool, with "updated" as the verb.
        return await SendBatchCommand(command,
            enumTypes.Select(e => e.Name).ToList(), "updated",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Forwards the names unchanged. A removal returns no entity, so there is no URI to project and
    /// each item is reported by the name the caller sent.
    /// </summary>
    [Description(@"Remove one or more Enumeration Types from a library — ALWAYS an array, even for a single
enum. The whole array is removed as ONE commit. This is permanent.

If any named enum is still bound by a Property IN THIS LIBRARY — as that Property's value
type, or as the type of one pinned field of a compound-valued Property — the delete is
BLOCKED: nothing in the whole batch is removed, and the error names the referencing
Properties. Note the guard sees only this library's own closure, so a domain that imports
the library and binds the enum is not counted; removing a published library enum is a
breaking change for importers either way.")]
    private async Task<string> RemoveLibraryEnumTypes(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of local names of the Enumeration Types to remove (e.g. ['StatusEnum']).")] string[] names)
    {
        // No binding check happens before the command is built. Whether any name is refused is
        // known only from the dispatched result.
        var command = new RemoveLibraryEnumTypesCommand(library, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names, "removed", name => (null, name));
    }

    // ── Shared functions (fn:Function) ──────────────────────────────────────

    private IEnumerable<AITool> GetFunctionTools()
    {
        // Function tools are offered last in GetTools, after the types that their parameters and
        // outputs can refer to.
        yield return AIFunctionFactory.Create(DefineLibraryFunctions);
        yield return AIFunctionFactory.Create(UpdateLibraryFunctions);
        yield return AIFunctionFactory.Create(RemoveLibraryFunctions);
    }

    /// <summary>
    /// Builds each function request from its parts. Parameters and output are built with the
    /// library name passed in, so type names can be resolved against that library. The
    /// implementation body is wrapped unchanged, and the anchor goes through the add-side builder.
    /// The label defaults to the name, and the fourth request argument is always null from this
    /// tool.
    /// </summary>
    [Description(@"Define one or more shared functions (fno:Function) in a library ontology — ALWAYS an array,
even for a single function. A function authored in a library is bindable from any importing
domain's instance-map Calculated property strategy (functionUri). Each parameter/output type
accepts an XSD CURIE (e.g. 'xsd:double') or a Data Type's full URI — a bare local Data Type
name is resolved in THIS library's namespace only; pass the full URI for a Data Type declared
elsewhere. The whole array is applied as ONE commit.

ALL-OR-NOTHING: if any item is rejected (e.g. it already exists, a type does not resolve, or
the implementation body is empty), NOTHING is committed and the error names the failing item
by its ARRAY INDEX. Fix that element and resend the whole array.

NAMES: input names are C# identifiers (letter or _ first, then letters, digits, _), not a
reserved C# keyword, not 'anchor'. Output names use letters, digits, _ and - only (O-F6).")]
    private async Task<string> DefineLibraryFunctions(
        [Description("Library name — the batch is scoped to this ONE library; all items land in it.")] string library,
        [Description(@"Array of function definitions. Each entry has: name (required), outputName (required),
outputType (required — XSD CURIE or Data Type name/URI), implementationBody (required —
C# method-body statements only), parameters (optional ordered input list; omit or pass
an empty array for a zero-input function), label (optional, defaults to name), comment
(optional), anchor (optional — local name of the input parameter whose Timestamp the
output Timestamp tracks, for multi-row functions).")] FunctionEntry[] functions)
    {
        // Positional argument order follows the request record: name, label, comment, an
        // always-null slot, parameters, output, implementation, anchor. Swapping two string slots
        // would still compile, so keep this order in step with the record.
        var entries = functions.Select(f => new IsaModels.AddFunctionRequest(
            f.Name,
            f.Label ?? f.Name,
            f.Comment,
            null,
            FunctionToolSupport.BuildParameters(library, f.Parameters),
            FunctionToolSupport.BuildOutput(library, f.OutputName, f.OutputType),
            new IsaModels.FunctionImplementation(f.ImplementationBody),
            FunctionToolSupport.BuildAddAnchor(f.Anchor))).ToList();
        // The whole list goes in one command, so the batch is committed or rejected as a unit by
        // its handler.
        var command = new AddLibraryFunctionsCommand(library, ResolveBranch(), ResolveAuthor(), entries);
        return await SendBatchCommand(command,
            functions.Select(f => f.Name).ToList(), "created",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Maps each entry to a partial update in which null means keep. Parameters and implementation
    /// are built only when they were supplied, so a null stays null instead of becoming an empty
    /// list or an empty body. Output and anchor always pass through their builders, which receive
    /// any nulls themselves.
    /// </summary>
    [Description(@"Update one or more existing functions in a library ontology — ALWAYS an array, even for a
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
    private async Task<string> UpdateLibraryFunctions(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of function updates. Each entry has: name (required — the function to update),
label, comment, outputName, outputType, implementationBody, parameters, anchor — all
optional and null-means-keep (mirroring the create body's field meanings).")] FunctionUpdateEntry[] functions)
    {
        // Parameters is checked for null before building, so omitted and empty stay distinct. Null
        // keeps the existing list, while an empty array still goes through the builder and reaches
        // the handler as an explicit replacement.
        var items = functions.Select(f => new FunctionUpdateItem(
            f.Name,
            new IsaModels.UpdateFunctionRequest(
                f.Label,
                f.Comment,
                null,
                f.Parameters is null ? null : FunctionToolSupport.BuildParameters(library, f.Parameters),
                FunctionToolSupport.BuildOutput(library, f.OutputName, f.OutputType),
                f.ImplementationBody is null ? null : new IsaModels.FunctionImplementation(f.ImplementationBody),
                FunctionToolSupport.BuildUpdateAnchor(f.Anchor)))).ToList();
        // Uses the same library, branch, author and items shape as the create command.
        var command = new UpdateLibraryFunctionsCommand(library, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            functions.Select(f => f.Name).ToList(), "updated",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Forwards the names only. This method does not look for instance-map bindings that use a
    /// function; any refusal arrives through the command result.
    /// </summary>
    [Description(@"Remove one or more functions from a library ontology — ALWAYS an array, even for a single
function. The whole array is removed as ONE commit. This is permanent.

If any named function is still referenced by an instance-map Calculated strategy in any
importing domain, the delete is BLOCKED — nothing in the whole batch is removed, and the
error names the referencing instance maps so you can detach those bindings first.")]
    private async Task<string> RemoveLibraryFunctions(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of local names of the functions to remove (e.g. ['FahrenheitToCelsius']).")] string[] names)
    {
        var command = new RemoveLibraryFunctionsCommand(library, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names, "removed", name => (null, name));
    }

    // ── Libraries (create + import management) ────────────────────────────

    private IEnumerable<AITool> GetLifecycleTools()
    {
        // Six tools in this group: create, change the description, delete, list imports, add an
        // import and remove an import. GetLibraryImports is the only read among them.
        yield return AIFunctionFactory.Create(CreateLibrary);
        yield return AIFunctionFactory.Create(UpdateLibrary);
        yield return AIFunctionFactory.Create(DeleteLibrary);
        // Registered among the write tools, but it dispatches a query rather than a command and
        // records no author.
        yield return AIFunctionFactory.Create(GetLibraryImports);
        yield return AIFunctionFactory.Create(AddLibraryImport);
        yield return AIFunctionFactory.Create(RemoveLibraryImport);
    }

    /// <summary>
    /// Sends a single create command. It reports the library's name and path from the command's
    /// value, with a literal success flag. The dependencies argument may be null when the assistant
    /// names none, and it is passed through as received.
    /// </summary>
    [Description(@"Create a new shared library. Libraries contain reusable vocabulary (node types,
properties, relationships) that can be imported into multiple domains.
After creating a library, populate it with the DefineLibraryNodes, DefineLibraryProperties,
and DefineLibraryRelationships tools.
A library can only reference types from OTHER libraries it imports: name every library
whose types this one will use as a parent, relationship endpoint, property range or
attachment in 'dependencies' here, or add them later with AddLibraryImport. A reference
into a library that is not imported is rejected at write time (Library.MissingImport).")]
    private async Task<string> CreateLibrary(
        [Description("Library name (e.g., 'isa95', 'equipment-types')")] string name,
        [Description("Optional human-authored description, written as rdfs:comment on the library's root ontology node.")] string? description = null,
        [Description("Optional list of other library names this library imports (e.g. ['airport-base']). Required for every library whose types this one references; can also be added afterwards with AddLibraryImport.")] string[]? dependencies = null)
    {
        // The third argument is always null from this tool. Branch and author come last in this
        // command, unlike the batch commands.
        var command = new CreateLibraryCommand(name, dependencies, null, description, ResolveBranch(), ResolveAuthor());
        // value.Name and value.Path are read from the command's result rather than echoed from the
        // arguments, so they show what the handler actually produced.
        return await SendCommand(command, value => new
        {
            library = value.Name,
            path = value.Path,
            success = true
        });
    }

    /// <summary>
    /// Forwards the description exactly as received, with no trimming or null conversion here. The
    /// reply takes both the library and the description from the command's value, which is how a
    /// stored form that differs from the input becomes visible.
    /// </summary>
    [Description(@"Change a library's OWN description - the human-authored summary ListLibraries shows
beside it. This edits the LIBRARY's metadata, NOT the types inside it: to change a type
the library declares, use UpdateLibraryNodes, UpdateLibraryProperties,
UpdateLibraryRelationships, UpdateLibraryDataTypes, UpdateLibraryEnumTypes or
UpdateLibraryFunctions instead. To change which OTHER libraries it imports, use
AddLibraryImport / RemoveLibraryImport (GetLibraryImports lists the current ones).
The description is REQUIRED and replaces the current one in full; pass an empty string to
clear it. Call ListLibraries first when you need to see the current value before
overwriting it. Returns the description as STORED (trimmed, or null when cleared), which
can differ from what was sent.
Refused for atlas-core, the system-owned library ListLibraries marks
""(read-only)"" - it is re-seeded on every boot, so an edit to it would silently vanish.")]
    private async Task<string> UpdateLibrary(
        [Description("Library name whose description is being changed")] string library,
        [Description("The new description. Required - it replaces the current one in full. An empty or whitespace string CLEARS the description; there is no way to leave it unchanged by omitting it, so a description is never dropped by accident.")] string description)
    {
        // The description is passed through as sent. The returned value is what was stored, which
        // can differ from the input.
        var command = new UpdateLibraryCommand(library, description, ResolveBranch(), ResolveAuthor());
        return await SendCommand(command, value => new
        {
            library = value.Library,
            description = value.Description,
            success = true
        });
    }

    /// <summary>
    /// Goes through the outcome-aware helper, so a delete blocked by importers comes back as a
    /// BLOCKED list of dependents rather than as an ERROR line.
    /// </summary>
    [Description(@"Delete an entire library — removes libraries/{name}.jsonld on the current branch,
including ALL of its node, property, relationship, Data Type, and function definitions
at once. BLOCKED when a domain or another library still imports it: the result lists
every blocking reference (mirroring the API's 409 conflict) so you can detach those
imports first (RemoveDomainImport / the importing library's dependencies) and retry.
This is permanent.")]
    private async Task<string> DeleteLibrary(
        [Description("Library name to delete")] string library)
    {
        var command = new DeleteLibraryCommand(library, ResolveBranch(), ResolveAuthor());
        // "library" is the entity word used in the messages, and the library name is the quoted
        // value. No scope label applies to a whole library.
        return await SendDeleteOutcomeCommand(command, "library", library);
    }

    /// <summary>
    /// Formats the query result as one "- name" line per import, for example two imports give two
    /// such lines joined by a newline. An empty list gets a fixed sentence instead. A failed query
    /// returns the ERROR text without reading Value.
    /// </summary>
    [Description(@"List the libraries a library DIRECTLY imports through its own @context, on the current
branch (atlas-core included - every library imports it). A library can only reference
types (as a parent, relationship endpoint, property range or attachment) from libraries in
this list. Call this before DefineLibraryNodes / DefineLibraryRelationships when an item
refers to a type from another library, and use AddLibraryImport to add what is missing.")]
    private async Task<string> GetLibraryImports(
        [Description("Library name")] string library)
    {
        // This is read-only, so it goes through SendQuery and carries no author.
        var result = await SendQuery(new GetLibraryImportsQuery(library, ResolveBranch()));
        if (result.IsFailure) return $"ERROR: {result.Error.Message}";
        // An empty import list gets its own sentence instead of an empty string, so the assistant
        // never receives a blank result.
        return result.Value.Count == 0
            ? $"Library '{library}' has no imports."
            : string.Join("\n", result.Value.Select(name => $"- {name}"));
    }

    /// <summary>
    /// Sends the importing library and the import name exactly as given. No self-import, duplicate,
    /// cycle or read-only check is made in this method; all refusals arrive through the command
    /// result.
    /// </summary>
    [Description(@"Import another library into an EXISTING library's @context, making the imported library's
types available as parents, relationship endpoints, property ranges and attachment targets.
This is the after-the-fact form of CreateLibrary's 'dependencies' - use it when a
DefineLibraryNodes / DefineLibraryRelationships / DefineLibraryProperties call was rejected
with Library.MissingImport, then retry that call unchanged. Refused for a self-import, an
import that already exists, an import that would create a cycle (the imported library
already imports this one, directly or transitively), and for the read-only system libraries.")]
    private async Task<string> AddLibraryImport(
        [Description("Library that will do the importing")] string library,
        [Description("Library to import (bare name, e.g. 'airport-base')")] string import)
    {
        var command = new AddLibraryImportCommand(library, import, ResolveBranch(), ResolveAuthor());
        // The library and import shown back are read from the command's value, not copied from the
        // arguments.
        return await SendCommand(command, value => new
        {
            library = value.Library,
            import = value.Import,
            success = true
        });
    }

    /// <summary>
    /// Uses the void helper because the command returns no value. The success sentence is built
    /// from the arguments before dispatch, since nothing comes back to build it from.
    /// </summary>
    [Description(@"Remove a library import from a library's @context. BLOCKED while the library still
references any type of the imported library (as a parent, endpoint, range or attachment):
the error reports how many references remain - detach or retarget them first, then retry.
atlas-core can never be removed.")]
    private async Task<string> RemoveLibraryImport(
        [Description("Library whose import is removed")] string library,
        [Description("Imported library to remove (bare name)")] string import)
    {
        var command = new RemoveLibraryImportCommand(library, import, ResolveBranch(), ResolveAuthor());
        // A void result has nothing to report back, so the success text is built here from the
        // inputs.
        return await SendVoidCommand(command, $"Removed import '{import}' from library '{library}'.");
    }

    // ── Query dispatch (read tools scoped to the library under construction) ──

    private async Task<Result<TValue>> SendQuery<TValue>(MediatR.IRequest<Result<TValue>> query)
    {
        // This uses the same per-call scope pattern as the commands.
        using var scope = _scopeFactory.CreateScope();
        // Resolved from the per-call scope, like the command helpers. The result is handed back as
        // a Result rather than text, so the calling tool decides how failures are worded and
        // values formatted.
        var sender = scope.ServiceProvider.GetRequiredService<MediatR.ISender>();
        // Awaited before returning, so the using block does not dispose the scope while the query
        // handler is still running.
        return await sender.Send(query);
    }

    // ── Node Type (Class) Management ────────────────────────────────────────

    private IEnumerable<AITool> GetNodeTools()
    {
        yield return AIFunctionFactory.Create(DefineLibraryNodes);
        yield return AIFunctionFactory.Create(UpdateLibraryNodes);
        yield return AIFunctionFactory.Create(RemoveLibraryNodes);
    }

    /// <summary>
    /// Maps each node entry to an add request. The label defaults to the name, and the raw property
    /// pins are converted through PropertyPinsWire. Parent, attachments and the abstract flag pass
    /// through unchanged, and the whole list is sent as one command.
    /// </summary>
    [Description(@"Define one or more node types (classes) in a library ontology — ALWAYS an array, even for a
single type. Creates an owl:Class entry per item in the library's .jsonld file. Use this to
introduce reusable entity types like 'Equipment', 'Area', or 'Sensor' that can be shared across
domains. The whole array is applied as ONE commit.

Items are created in the order supplied and each one sees the ones before it, so PUT PARENTS
BEFORE CHILDREN — a type may name a parent created earlier in the same array.

Optionally attach EXISTING properties to a new type via that item's 'properties': an entity type
DECLARES which properties it carries (the class-owned attachment model).

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the failing
item by its ARRAY INDEX. Fix that element and resend the whole array.")]
    private async Task<string> DefineLibraryNodes(
        [Description("Library name — the batch is scoped to this ONE library; all items land in it.")] string library,
        [Description(@"Array of node-type definitions. Each entry has:
- name (string, required): PascalCase local name (e.g. 'Equipment'). The full URN is generated.
- label (string, optional): human-readable label with spaces (e.g. 'Tank Pump'). Defaults to name.
- parentName (string, optional): local name of the parent type to subclass — may be a type
  created EARLIER IN THIS SAME ARRAY. Omit to root at NodeBase. A parent from ANOTHER
  library uses its prefixed form ('isa95-equipment:Unit') and requires that library to
  be imported into this one (GetLibraryImports / AddLibraryImport); otherwise the item is
  rejected with Library.MissingImport.
- comment (string, optional): description of this node type.
- properties (string[] OR comma-separated string, optional): local names (or full URIs) of
  EXISTING properties to attach to this type in the same commit — one class-side
  owl:Restriction per property. The type DECLARES what it carries; a property may be
  attached to any number of types. Omit for a type with no properties yet.
  A Defer property may be attached; pin open leaves on it (fieldTypeOverrides) or the type (propertyPins), or O-B23 fails.
- propertyPins (object, optional): {""Running"": {""Value"": ""xsd:boolean""}} per used property; """" = its own union.
- isAbstract (bool, optional, default false): true marks this type derivation-only — it
  declares shape for subtypes to inherit but can never itself be instantiated in an
  instance map (only a concrete subtype can). ListLibraryNodes marks abstract types so
  you can tell them apart from instantiable ones.")] EntityTypeEntry[] nodes)
    {
        // Array index IS the creation order, and each item resolves its parent against the
        // namespace already extended by the items before it — so parents must precede children.
        var entries = nodes.Select(n => new IsaModels.AddEntityTypeRequest(
            Name: n.Name,
            Label: n.Label ?? n.Name,
            Comment: n.Comment,
            ParentType: n.ParentName,
            Properties: n.Properties,
            IsAbstract: n.IsAbstract,
            PropertyPins: PropertyPinsWire.Read(n.PropertyPins))).ToList();
        // Items keep their array order inside the command, which is what lets a parent defined
        // earlier in the array be found by a later child.
        var command = new AddLibraryEntityTypesCommand(library, ResolveBranch(), ResolveAuthor(), entries);
        return await SendBatchCommand(command,
            nodes.Select(n => n.Name).ToList(), "created",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Builds a partial update per node: label, comment, parent, attachments, abstract flag and
    /// pins are passed as received, with no defaults. A null value is how "omit to leave unchanged"
    /// reaches the handler, so adding a default here would overwrite stored values.
    /// </summary>
    [Description(@"Update one or more existing node types in a library ontology — ALWAYS an array, even for a
single type. The whole array is applied as ONE commit.

Each item is a partial merge: only the fields you supply change. 'properties' is a FULL
REPLACEMENT of that type's DIRECTLY-DECLARED attachments (inherited ones are never affected):
omit it to leave attachments unchanged, or pass an empty array to detach every declared property.

ALL-OR-NOTHING: if any item is rejected (e.g. a type that does not exist), NOTHING is committed
and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateLibraryNodes(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of node-type updates. Each entry has:
- name (string, required): local name of the node type to update (e.g. 'Equipment').
- label (string, optional): new label. Omit to leave unchanged.
- comment (string, optional): new description. Omit to leave unchanged.
- parentName (string, optional): new parent node type local name. Omit to leave unchanged.
- properties (string[] OR comma-separated string, optional): FULL-REPLACEMENT list of
  EXISTING property local names (or full URIs) this type declares. Omit to leave the existing
  attachments unchanged; pass an empty array to detach every declared property.
  A Defer property may be attached; pin open leaves on it (fieldTypeOverrides) or the type (propertyPins), or O-B23 fails.
- propertyPins (object, optional; FULL replacement, omit to keep): {""Running"": {""Value"": ""xsd:boolean""}} per used property; """" = its own union.
- isAbstract (bool, optional): new derivation-only flag. Omit to leave unchanged; true
  marks the type never-instantiable (only concrete subtypes can be); false clears it back
  to a concrete, instantiable type.")] EntityTypeUpdateEntry[] nodes)
    {
        // Label, comment and parent are positional while the rest are named. If the positional
        // parameters of the request record are ever reordered, these three string arguments would
        // silently land in the wrong slots.
        var items = nodes.Select(n => new EntityTypeUpdateItem(
            n.Name,
            new IsaModels.UpdateNodeApiRequest(n.Label, n.Comment, n.ParentName, Properties: n.Properties, IsAbstract: n.IsAbstract, PropertyPins: PropertyPinsWire.Read(n.PropertyPins)))).ToList();
        var command = new UpdateLibraryEntityTypesCommand(library, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            nodes.Select(n => n.Name).ToList(), "updated",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Unlike the other removals, node removal depends on the supplied order. The caller's array is
    /// therefore passed through untouched, with no sorting or de-duplication.
    /// </summary>
    [Description(@"Remove one or more node types from a library ontology — ALWAYS an array, even for a single type.
The whole array is removed as ONE commit. This is permanent.

Removals are applied in the order supplied, so PUT DEPENDENTS BEFORE THEIR DEPENDENCIES.

ALL-OR-NOTHING: if any removal leaves the library invalid (something still references the type),
NOTHING is removed and the error names what still references it.")]
    private async Task<string> RemoveLibraryNodes(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description("Array of local names of the node types to remove (e.g. ['Equipment', 'Sensor']).")] string[] names)
    {
        var command = new RemoveLibraryEntityTypesCommand(library, ResolveBranch(), ResolveAuthor(), names);
        // Names are passed in the order given. The handler applies removals in that order, so
        // dependents must come before what they depend on.
        return await SendBatchCommand(command, names, "removed", name => (null, name));
    }

    // ── Property Management ─────────────────────────────────────────────────

    private IEnumerable<AITool> GetPropertyTools()
    {
        // Same define, update, remove order as the other groups.
        yield return AIFunctionFactory.Create(DefineLibraryProperties);
        yield return AIFunctionFactory.Create(UpdateLibraryProperties);
        yield return AIFunctionFactory.Create(RemoveLibraryProperties);
    }

    /// <summary>
    /// Turns each entry into an add request. Attachments default to an empty array, the range is
    /// normalised and defaulted, and the compound flag is derived from that range. Field overrides
    /// and union members are normalised through the helpers below, while enum bindings and the
    /// default sourcing strategy pass through untouched.
    /// </summary>
    [Description(@"Define one or more datatype properties in a library ontology — ALWAYS an array, even for a
single property. Creates an owl:DatatypeProperty entry per item for reusable attribute-style
values like 'serialNumber' (string), 'capacity' (double), or 'installedDate' (dateTime). The
whole array is applied as ONE commit.

Do NOT use this for typed connections between node types — use DefineLibraryRelationships
for that.

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the failing
item by its ARRAY INDEX. Fix that element and resend the whole array.")]
    private async Task<string> DefineLibraryProperties(
        [Description("Library name — the batch is scoped to this ONE library; all items land in it.")] string library,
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
  'xsd:dateTime'. ALWAYS write the 'xsd:' prefix — never the library's own prefix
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
  DISPLAY resolves to labels. Define the enum first with DefineLibraryEnumTypes.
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
  Omit for no class-level default.")] PropertyEntry[] properties)
    {
        // The stored range is normalised first and falls back to "xsd:string" when none is given.
        // The compound flag is computed from that same value, so the two always agree. For
        // example, "string" normalises to an xsd: CURIE and gets the flag false, while "TVQ"
        // passes through unchanged and gets the flag true, meaning it is a Data Type reference.
        var entries = properties.Select(p => new IsaModels.AddPropertyRequest(
            p.Name,
            p.Label ?? p.Name,
            p.Comment,
            p.AttachToTypes ?? Array.Empty<string>(),
            XsdTypes.NormalizeBareDatatypeName(p.Range) ?? "xsd:string",
            !IsXsdRange(XsdTypes.NormalizeBareDatatypeName(p.Range) ?? "xsd:string"),
            p.DefaultConfig,
            NormalizeFieldTypeOverrides(p.FieldTypeOverrides),
            p.SubPropertyOf,
            NormalizeRangeUnion(p.RangeUnion),
            p.EnumType,
            p.FieldEnumOverrides)).ToList();
        // The range normalisation above runs twice per entry, once for the stored value and once
        // for the flag, and both calls receive the same input.
        var command = new AddLibraryPropertiesCommand(library, ResolveBranch(), ResolveAuthor(), entries);
        return await SendBatchCommand(command,
            properties.Select(p => p.Name).ToList(), "created",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Works like the create path but without defaults: each null field is forwarded as null. The
    /// compound flag is nullable here, and it is null when no range was sent, so the handler can
    /// tell an unchanged range apart from a range set to a plain xsd type. clearDefaultConfig is
    /// forwarded alongside defaultConfig, and this method does not reconcile the two.
    /// </summary>
    [Description(@"Update one or more existing datatype properties in a library ontology — ALWAYS an array,
even for a single property. The whole array is applied as ONE commit.

Each item is a partial merge: only the fields you supply change. 'attachToTypes' is a FULL
REPLACEMENT of that property's directly-declared attachments: omit it to leave attachments
unchanged, or pass an empty array to detach from every entity type.

ALL-OR-NOTHING: if any item is rejected (e.g. a property that does not exist), NOTHING is
committed and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateLibraryProperties(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of property updates. Omit any optional field to leave it unchanged. Each entry has:
- name (string, required): local name of the property to update (e.g. 'SerialNumber').
- label (string, optional): new label.
- attachToTypes (string[] OR comma-separated string, optional): FULL-REPLACEMENT list of
  entity type local names (or full URIs) this property attaches to. Empty array detaches
  from every type.
  A Defer property may be attached. Pin each open leaf here (fieldTypeOverrides, e.g. {""Value"": ""xsd:double""}) or per type (propertyPins), or O-B23 fails.
- range (string, optional): new range (see DefineLibraryProperties).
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
  DefineLibraryProperties for the shape). A non-null value REPLACES the
  existing one entirely.
- clearDefaultConfig (bool, default false): true removes the existing DefaultConfig,
  regardless of defaultConfig on this item.")] PropertyUpdateEntry[] properties)
    {
        // Unlike the create path, there is no default range or label here. Every null travels
        // through as "keep the existing value".
        var items = properties.Select(p =>
        {
            // Normalised once so that the range and the compound flag below are derived from the
            // same value.
            var normalizedRange = XsdTypes.NormalizeBareDatatypeName(p.Range);

            // The flag is the inverse of IsXsdRange. A normalised range of "xsd:double" is an XSD
            // range, so the flag is false. "TVQ" is not, so the flag is true. With no range both
            // the range and the flag stay null.
            return new PropertyUpdateItem(
                p.Name,
                new IsaModels.UpdatePropertyApiRequest(
                    p.Label,
                    p.Comment,
                    p.AttachToTypes,
                    normalizedRange,
                    normalizedRange is null ? null : !IsXsdRange(normalizedRange),
                    NormalizeFieldTypeOverrides(p.FieldTypeOverrides),
                    p.SubPropertyOf,
                    NormalizeRangeUnion(p.RangeUnion),
                    p.EnumType,
                    p.FieldEnumOverrides,
                    p.DefaultConfig,
                    p.ClearDefaultConfig));
        }).ToList();
        var command = new UpdateLibraryPropertiesCommand(library, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            properties.Select(p => p.Name).ToList(), "updated",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Forwards the names in the order given. Whether a property is still attached to an entity
    /// type is not checked here; a refusal comes back through the command result.
    /// </summary>
    [Description(@"Remove one or more datatype properties from a library ontology — ALWAYS an array, even for a
single property. The whole array is removed as ONE commit. This is permanent.

If any named property is still attached to an entity type, the delete is BLOCKED — nothing
in the whole batch is removed, and the error names the referencing entity types so you can
detach the property from them first.")]
    private async Task<string> RemoveLibraryProperties(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description(@"Array of local names of the properties to remove (e.g. ['SerialNumber', 'Capacity']).")] string[] names)
    {
        var command = new RemoveLibraryPropertiesCommand(library, ResolveBranch(), ResolveAuthor(), names);
        return await SendBatchCommand(command, names, "removed", name => (null, name));
    }

    /// <summary>
    /// Normalises each union member with the same call used for a single range. Unlike the
    /// single-range create path, no member falls back to "xsd:string".
    /// </summary>
    private static IReadOnlyList<string>? NormalizeRangeUnion(IReadOnlyList<string>? rangeUnion)
    {
        if (rangeUnion is null) return null;
        // A null union stays null, which means "keep" on update and "no union" on create. An empty
        // list stays empty. Each member is normalised the same way as a single range.
        return rangeUnion.Select(m => XsdTypes.NormalizeBareDatatypeName(m)!).ToArray();
    }

    private static Dictionary<string, string>? NormalizeFieldTypeOverrides(Dictionary<string, string>? overrides)
    {
        // Keys are bare field local names and are copied unchanged. Only the values (the pinned
        // types) are normalised, for example {"Value": "double"} becomes an xsd: CURIE.
        if (overrides is null) return null;
        // The source keys are already unique, so ToDictionary cannot hit a duplicate key. The new
        // dictionary uses the default key comparer whatever comparer the input had, and the
        // caller's dictionary is left unmodified.
        return overrides.ToDictionary(
            kv => kv.Key,
            kv => XsdTypes.NormalizeBareDatatypeName(kv.Value)!);
    }

    // ── Relationship (typed connection) Management ──────────────────────────

    private IEnumerable<AITool> GetRelationshipTools()
    {
        // Relationship tools follow property tools in GetTools, since a relationship may attach
        // existing properties as edge data.
        yield return AIFunctionFactory.Create(DefineLibraryRelationships);
        yield return AIFunctionFactory.Create(UpdateLibraryRelationships);
        yield return AIFunctionFactory.Create(RemoveLibraryRelationships);
    }

    /// <summary>
    /// Splits each endpoint into plain or union form, fills defaults for the base type and label,
    /// converts the pins, and sends every relationship as one command. An omitted baseType becomes
    /// the "relates" alias, and a given value is passed through untouched.
    /// </summary>
    [Description(@"Define one or more typed relationships between node types in a library ontology — ALWAYS
an array, even for a single relationship. Creates an owl:Class entry per item encoding
source and target type constraints. The whole array is applied as ONE commit: pass every
relationship you want in one call rather than calling this repeatedly.

baseType names what each relationship DERIVES FROM and accepts any existing relationship,
so a new one can specialize and narrow a shared term (ADR 018) rather than always starting
from a framework root: 'contains' for parent-child containment (e.g., Area contains
Equipment), 'relates' for peer connections (e.g., Equipment connected to Equipment), or a
relationship name such as 'atlas-common:feeds'. Every
sourceNodeName/targetNodeName must already exist — call DefineLibraryNodes first if needed.

CROSS-LIBRARY ENDPOINTS: an endpoint may be a type from ANOTHER library, written in its
prefixed form (e.g. 'airport-base:Airport'), but ONLY if this library imports that library
(GetLibraryImports shows which). Otherwise the item is rejected with Library.MissingImport:
call AddLibraryImport(library, 'airport-base') first, then resend the same array.

sourceNodeName/targetNodeName accept EITHER a single local name or an ARRAY of local names
for a union endpoint that admits any of them (e.g. Enterprise contains an array
[""Site"", ""Area""] means the target can be a Site OR an Area).

ALL-OR-NOTHING: if any item is rejected, NOTHING is committed and the error names the
failing item by its ARRAY INDEX. Fix that element and resend the whole array.")]
    private async Task<string> DefineLibraryRelationships(
        [Description("Library name — the batch is scoped to this ONE library; all items land in it.")] string library,
        [Description(@"Array of relationship definitions. Each entry has:
- name (string, required): camelCase local name - a bare verb ('contains', 'feeds',
  'monitors', 'operates'), or verb+noun when that distinguishes it from a sibling
  ('madeUpOfEquipment', 'assignedAsset'). NEVER name the endpoints: write 'contains',
  not 'AreaContainsEquipment' - the relationship already declares its source and
  target, and an endpoint-shaped name breaks as soon as an end is a union. The one
  exception: a level of a fixed containment hierarchy is named for its containing
  level ('siteContains', 'areaContains').
- sourceNodeName (string OR string[], required): local name of the source node type, or
  an array of local names for a union endpoint that admits any of them (e.g.
  [""Site"", ""Area""] for enterpriseContains's Target — Enterprise contains a Site OR an
  Area). A single-element array collapses to a plain endpoint. A type from another
  library uses its prefixed form ('airport-base:Airport') and requires that library to
  be imported into this one (AddLibraryImport).
- targetNodeName (string OR string[], required): same shape as sourceNodeName, for the
  target node type.
- baseType (string, optional): the relationship this one DERIVES FROM. Any existing
  relationship is valid here, not just a fixed pair of categories - a local name, a
  prefixed cross-library form ('atlas-common:feeds', requires that library to be
  imported), or a full URN. Naming one SPECIALIZES it (ADR 018): the child may narrow
  Source/Target to subtypes of the parent's, and inherits the parent's endpoints and
  edge-properties where it declares none. Prefer narrowing an existing relationship
  over declaring a parallel new one - a query against the parent then covers the child.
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
  call DefineLibraryProperties first if needed. Omit for a plain relationship with no
  edge-data.
  A Defer property may be attached; pin open leaves on it (fieldTypeOverrides) or the type (propertyPins), or O-B23 fails.
- propertyPins (object, optional): {""Running"": {""Value"": ""xsd:boolean""}} per used property; """" = its own union.
- inverseName (string, optional): local name of the inverse direction (e.g.
  'containedIn' for a 'contains' relationship). Emits an inverse owl:ObjectProperty.
  Omit for none (symmetric/directionless).
- isAbstract (bool, optional, default false): true marks this relationship
  derivation-only — it declares shape for subtypes to inherit but can never itself be
  instantiated (only a concrete subtype can). ListLibraryRelationships marks abstract
  relationships so you can tell them apart from instantiable ones.")] RelationshipEntry[] relationships)
    {
        var entries = relationships.Select(r =>
        {
            // Splits a single-or-array endpoint into a plain endpoint or a list of union members.
            // A one-element array becomes a plain endpoint.
            var (source, sourceUnion) = RelationshipEndpointSplitter.Split(r.SourceNodeName);
            // Source and target are split independently, so one end can be a union while the other
            // stays a single type.
            var (target, targetUnion) = RelationshipEndpointSplitter.Split(r.TargetNodeName);
            // BaseType defaults to the "relates" alias and Label to the name. Comment, InverseName
            // and Properties stay null when omitted, and IsAbstract is passed as received.
            return new IsaModels.AddRelationshipRequest(
                Name: r.Name,
                BaseType: r.BaseType ?? "relates",
                Label: r.Label ?? r.Name,
                SourceNodeType: source,
                TargetNodeType: target,
                Properties: r.Properties,
                Comment: r.Comment,
                InverseName: r.InverseName,
                SourceUnion: sourceUnion,
                TargetUnion: targetUnion,
                IsAbstract: r.IsAbstract,
                PropertyPins: PropertyPinsWire.Read(r.PropertyPins));
        }).ToList();
        // Same batch shape as the other create commands, so a relationship and its endpoints can
        // only refer to types the handler can already resolve at commit time.
        var command = new AddLibraryRelationshipsCommand(library, ResolveBranch(), ResolveAuthor(), entries);
        return await SendBatchCommand(command,
            relationships.Select(r => r.Name).ToList(), "created",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Uses the same endpoint splitting and pin conversion as the create tool, but fills no
    /// defaults. No base type is passed in the update request built here, so this tool changes
    /// endpoints, label, comment, edge properties, inverse name, abstract flag and pins only.
    /// </summary>
    [Description(@"Update one or more existing relationships in a library ontology — ALWAYS an array, even for
a single relationship. The whole array is applied as ONE commit.

Each item is a partial merge: only the fields you supply change. 'properties' is a FULL
REPLACEMENT of that relationship's edge-properties: omit it to leave them unchanged, or
pass an empty array to clear them all.

sourceNodeName/targetNodeName accept EITHER a single local name or an ARRAY of local names
for a union endpoint (e.g. [""Site"", ""Area""]). TRI-STATE: omit to leave the existing endpoint
unchanged, pass an empty array [] to CLEAR it back to unconstrained, a single name replaces
it with a plain endpoint, 2+ names replace it with a union.

ALL-OR-NOTHING: if any item is rejected (e.g. a relationship that does not exist), NOTHING
is committed and the error names the failing item by its ARRAY INDEX.")]
    private async Task<string> UpdateLibraryRelationships(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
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
  clears it back to a concrete, instantiable relationship.")] RelationshipUpdateEntry[] relationships)
    {
        var items = relationships.Select(r =>
        {
            // The same splitting is used on update. Whether an omitted endpoint stays unchanged
            // and an empty array clears it depends on what the splitter returns for null versus
            // empty input.
            var (source, sourceUnion) = RelationshipEndpointSplitter.Split(r.SourceNodeName);
            var (target, targetUnion) = RelationshipEndpointSplitter.Split(r.TargetNodeName);
            // Every field apart from the name and the pins is forwarded as received, so a null
            // reaches the handler as "leave unchanged". The inverse name is forwarded even when it
            // is an empty string, which the description offers as the way to clear it.
            return new RelationshipUpdateItem(
                r.Name,
                new IsaModels.UpdateRelationshipApiRequest(
                    Label: r.Label,
                    SourceNodeType: source,
                    TargetNodeType: target,
                    Properties: r.Properties,
                    Comment: r.Comment,
                    InverseName: r.InverseName,
                    SourceUnion: sourceUnion,
                    TargetUnion: targetUnion,
                    IsAbstract: r.IsAbstract,
                    PropertyPins: PropertyPinsWire.Read(r.PropertyPins)));
        }).ToList();
        // Library, branch, author and items, like every other batch command here, with "updated"
        // as the reported verb.
        var command = new UpdateLibraryRelationshipsCommand(library, ResolveBranch(), ResolveAuthor(), items);
        return await SendBatchCommand(command,
            relationships.Select(r => r.Name).ToList(), "updated",
            value => (value.Uri, UrnHelper.ExtractLocalName(value.Uri)));
    }

    /// <summary>
    /// Forwards the names in array order as one command and reports each removal by the name the
    /// caller sent.
    /// </summary>
    [Description(@"Remove one or more relationships from a library ontology — ALWAYS an array, even for a
single relationship. The whole array is removed as ONE commit. This is permanent.")]
    private async Task<string> RemoveLibraryRelationships(
        [Description("Library name — the batch is scoped to this ONE library.")] string library,
        [Description("Array of local names of the relationships to remove (e.g. ['AreaContainsEquipment']).")] string[] names)
    {
        var command = new RemoveLibraryRelationshipsCommand(library, ResolveBranch(), ResolveAuthor(), names);
        // Relationship removals follow the same name-only projection as the other remove tools.
        return await SendBatchCommand(command, names, "removed", name => (null, name));
    }
}
