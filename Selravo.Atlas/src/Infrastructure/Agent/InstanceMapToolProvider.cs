/*
 * Exposes three read-only agent tools over instance maps and turns each query result into plain
 * text for the agent. Each tool sends a MediatR query tagged with the branch taken from the agent
 * execution context. A failed result becomes an "ERROR:" line, an empty result becomes a short
 * notice, and anything else becomes a bulleted list. Looking up a single definition also loads the
 * domain's property definitions and enumeration types, so the rendering can annotate enum-bound
 * properties. Every query runs in its own short-lived service scope.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using Selravo.Atlas.Application.V2.Domains.InstanceMaps;
using Selravo.Atlas.Application.V2.Domains.Instances;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Atlas tool provider for instance map operations.
/// Provides read-only tools.
/// </summary>
public class InstanceMapToolProvider : IToolProvider
{
    /// <summary>
    /// Only the factory is held. A scoped ISender is created per query in SendQuery, so the
    /// provider never keeps scoped services alive between calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAgentExecutionContext _executionContext;

    public InstanceMapToolProvider(IServiceScopeFactory scopeFactory, IAgentExecutionContext executionContext)
    {
        _scopeFactory = scopeFactory;
        _executionContext = executionContext;
    }

    public string Name => "InstanceMapToolProvider";

    public IEnumerable<AITool> GetTools()
    {
        // AIFunctionFactory builds each tool from the method delegate, and the Description
        // attributes become the tool and parameter descriptions the agent sees. Using nameof keeps
        // each tool name equal to its method name.
        yield return AIFunctionFactory.Create(ListInstanceMapFiles, nameof(ListInstanceMapFiles));
        yield return AIFunctionFactory.Create(ListInstanceMapDefinitions, nameof(ListInstanceMapDefinitions));
        yield return AIFunctionFactory.Create(GetInstanceMapDefinition, nameof(GetInstanceMapDefinition));
    }

    [Description("List all instance map files in a domain. Each file contains one or more instance map definitions.")]
    private async Task<string> ListInstanceMapFiles(
        [Description("Domain name")] string domain)
    {
        // A failed query is returned as text rather than thrown, so the agent can read the
        // message. This assumes Error is set whenever IsSuccess is false.
        var result = await SendQuery<IEnumerable<string>>(new GetInstanceMapFilesQuery(domain, ResolveBranch()));
        if (!result.IsSuccess)
            return $"ERROR: {result.Error!.Message}";

        var files = result.Value.ToList();
        if (files.Count == 0)
            return "No instance map files found in this domain.";

        // For example, files a.map.json and b.map.json render as "- a.map.json\n- b.map.json".
        return string.Join("\n", files.Select(f => $"- {f}"));
    }

    [Description("List all instance map definitions in a specific file. Returns Definition ID, Definition name, type, Instance ID, and Instance label (per-instance display name, when authored) for each definition.")]
    private async Task<string> ListInstanceMapDefinitions(
        [Description("Domain name")] string domain,
        [Description("Instance map file name (e.g., 'packaging-line.map.json')")] string fileName)
    {
        var result = await SendQuery<IEnumerable<InstanceMapDefinition>>(new GetDomainInstanceMapsQuery(domain, ResolveBranch(), fileName));
        if (!result.IsSuccess)
            return $"ERROR: {result.Error!.Message}";

        var maps = result.Value.ToList();
        if (maps.Count == 0)
            return $"No instance map definitions in '{fileName}'.";

        return string.Join("\n", maps.Select(m =>
            $"- **{m.Name}** (Definition ID: {m.Id}, Type: {m.Type}, Instance ID: {m.InstanceId}, Instance Label: {m.Label ?? "none"})"));
    }

    [Description("""
        Get detailed information about a specific instance map definition, addressed by its
        globally unique Definition ID (the owning file is resolved server-side — you never need
        to know which file a definition lives in), including its Instance label (the per-instance
        display name shown in the UI, when authored), map entries, properties, bindings, and
        relationships. Relationships carry their server-minted edgeId, per-edge instance-ID
        template, per-edge label, and edge properties; property strategies render composite
        members (recursively), reference-strategy targets, and calculation arguments; the
        derived expansion mode (Singleton / StaticTemplate / RowsetTemplate) is printed in
        the header. What this tool returns is sufficient to re-submit the definition
        unchanged through AddInstanceMapDefinitions / UpdateInstanceMapDefinitions (as a one-item
        array).

        A property bound to an Enumeration Type (ADR 030 / issue #1098) has its header line
        annotated inline with the enum's name and its key=label roster (capped; call
        GetOntologyEnumType for the full list on a large enum), and a StaticStrategy value on it is
        decoded against that roster where it matches. A key with no current match is noted plainly —
        never as an error: an unmodelled key is real data, not a validation failure.
        """)]
    private async Task<string> GetInstanceMapDefinition(
        [Description("Domain name")] string domain,
        [Description("Definition ID of the instance map definition")] string id,
        [Description("Ignored. Definition IDs are globally unique — the owning file is resolved automatically. This parameter has no effect on lookup and is kept only for backward compatibility.")] string? fileName = null)
    {
        // The owning file is resolved from the Definition ID; the supplied
        // file name is not needed for lookup and is accepted only for call-compatibility.
        var result = await SendQuery<InstanceMapDefinition>(new GetInstanceMapByIdQuery(domain, ResolveBranch(), id));
        // The definition lookup is checked first, so a missing definition returns its error
        // without running the two enum-binding queries.
        if (!result.IsSuccess)
            return $"ERROR: {result.Error!.Message}";

        // If the enum lookup fails it yields an empty map, so the definition still renders, just
        // without enum annotations.
        var enumBindings = await ResolvePropertyEnumBindings(domain);
        return string.Join("\n", InstanceMapAgentRendering.RenderDefinition(result.Value, enumBindings));
    }

    /// <summary>
    /// Resolves the property-definition <c>uri</c> → the bound Enumeration Type for every
    /// Property Definition in the domain that declares an enum binding, so the rendering can
    /// annotate/decode inline. Read-only — resolves existing enums only; tolerant, so a
    /// read failure just yields no annotations.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, Persistence.Models.EnumerationType>>
        ResolvePropertyEnumBindings(string domain)
    {
        // The branch is read once so that both queries see the same branch.
        var branch = ResolveBranch();
        var props = await SendQuery<IEnumerable<Persistence.Models.PropertyDefinition>>(
            new Application.V2.Domains.Properties.GetDomainPropertiesQuery(domain, branch));
        var enums = await SendQuery<IEnumerable<Persistence.Models.EnumerationType>>(
            new Application.V2.Domains.EnumTypes.GetDomainEnumTypesQuery(domain, branch));
        // If either query fails, all annotations are dropped rather than annotating from partial
        // data.
        if (!props.IsSuccess || !enums.IsSuccess)
            return new Dictionary<string, Persistence.Models.EnumerationType>();

        // ToDictionary throws if two enumeration types share a Uri, and the same holds for
        // property Uris below.
        var enumsByUri = enums.Value.ToDictionary(e => e.Uri);
        // A property is kept only if it names an EnumType that exists in this domain and branch.
        // For example, property P bound to enum E maps to P→E. A property bound to an unknown
        // enum, or with no binding, is left out.
        return props.Value
            .Where(p => p.EnumType != null && enumsByUri.ContainsKey(p.EnumType))
            .ToDictionary(p => p.Uri, p => enumsByUri[p.EnumType!]);
    }

    /// <summary>
    /// This runs on every tool call, so the branch comes from the execution context as it is at
    /// that moment.
    /// </summary>
    private string ResolveBranch() => AgentBranchScope.RequireBranch(_executionContext);

    private async Task<Core.Domain.Abstractions.Result<TValue>> SendQuery<TValue>(IRequest<Core.Domain.Abstractions.Result<TValue>> query)
    {
        // The scope lives until Send finishes because the await sits inside the using. Returning
        // the task without awaiting it would dispose the scope while the handler may still be
        // running.
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        return await sender.Send(query);
    }
}
