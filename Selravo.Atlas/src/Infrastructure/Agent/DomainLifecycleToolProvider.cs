/*
 * Exposes domain lifecycle operations to an agent as AI function tools: compiling, unloading and
 * checking a domain's World, creating a domain, changing its description, deleting it, and
 * managing its library imports. Each tool reads the branch, and for writes the commit author, from
 * the agent execution context, so the agent cannot pick a different branch. It then builds a
 * MediatR command or query and sends it through a fresh DI scope. The Result comes back as text:
 * JSON for unload and status, plain lines for imports and delete, and dispatcher-formatted output
 * for the other commands.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using System.Text.Json;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.Domains.Imports;
using Selravo.Atlas.Application.V2.Domains.Compilation;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Provides agent tools for domain lifecycle management: create, compile, and import.
/// Requires administrator role (pulse:administrator).
/// </summary>
public class DomainLifecycleToolProvider(
    IServiceScopeFactory scopeFactory,
    IAgentExecutionContext executionContext) : IToolProvider
{
    /// <summary>
    /// Only published through RequiredRole; no method in this class checks it, so enforcement rests
    /// with whoever reads that property.
    /// </summary>
    private const string AdminRole = "pulse:administrator";

    /// <summary>
    /// The factory is kept instead of an ISender so each tool call resolves its sender and handlers
    /// from its own scope, disposed when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;

    public string Name => nameof(DomainLifecycleToolProvider);

    public string? RequiredRole => AdminRole;

    /// <summary>
    /// Each tool wraps a private method, and AIFunctionFactory derives the tool schema from its
    /// parameters and Description attributes; as an iterator, new AITool instances are built every
    /// time the sequence is enumerated.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(CompileDomain);
        yield return AIFunctionFactory.Create(UnloadDomain);
        yield return AIFunctionFactory.Create(GetWorldStatus);
        yield return AIFunctionFactory.Create(CreateDomain);
        yield return AIFunctionFactory.Create(UpdateDomain);
        yield return AIFunctionFactory.Create(DeleteDomain);
        yield return AIFunctionFactory.Create(AddDomainImport);
        yield return AIFunctionFactory.Create(RemoveDomainImport);
        yield return AIFunctionFactory.Create(GetDomainImports);
    }

    [Description("""
        Compile a domain's ontology and instance maps into a cached World for querying.
        This builds the ECS World from the domain's T-Box (ontology) and A-Box (instances),
        creates a Cypher query engine, and caches the result. After compilation, the domain
        can be queried with ExecuteCypherQuery. Returns instance, relationship, property, entity,
        edge and archetype counts (instanceCount is the A-Box node instances a modeller authored;
        entityCount also counts reified relationships and one strategy node per property interval).
        """)]
    private async Task<string> CompileDomain(
        [Description("Domain name to compile")] string domain)
    {
        // There is no branch parameter, so a compile always targets the session's branch.
        string branch = ResolveBranch();

        var command = new CompileDomainCommand(domain, branch);

        // Only the success value is mapped here; failure formatting is left to
        // AgentCommandDispatcher.
        return await SendCommand(command, value =>
        {
            // Success with function errors: the World compiled and is queryable, but at
            // least one function artifact was dropped. Surface that instead of hiding
            // it - a function that compiled to nothing would otherwise be invisible to
            // the caller until a query silently returned nothing.
            if (value.FunctionErrors.Count == 0)
            {
                // With no function errors the functionErrors key is omitted entirely, so its
                // presence alone signals dropped functions.
                return new
                {
                    domain,
                    branch,
                    entityCount = value.EntityCount,
                    edgeCount = value.EdgeCount,
                    archetypeCount = value.ArchetypeCount,
                    instanceCount = value.InstanceCount,
                    propertyCount = value.PropertyCount,
                    compiledAt = value.CompiledAt,
                    success = true
                };
            }

            // success stays true because the World was still built; each dropped function is
            // reported as its URI plus the diagnostics the compiler produced.
            return new
            {
                domain,
                branch,
                entityCount = value.EntityCount,
                edgeCount = value.EdgeCount,
                archetypeCount = value.ArchetypeCount,
                instanceCount = value.InstanceCount,
                propertyCount = value.PropertyCount,
                compiledAt = value.CompiledAt,
                success = true,
                functionErrors = value.FunctionErrors
                    .Select(e => new { functionUri = e.FunctionUri, diagnostics = e.Diagnostics })
            };
        });
    }

    [Description("""
        Unload a domain's compiled World - the inverse of CompileDomain. Frees the memory the World
        occupies and stops its instances counting toward the licensed Instances entitlement, so this
        is the way back under an instance limit. The domain itself is NOT deleted: its ontology,
        instance maps and imports are untouched, and CompileDomain rebuilds it.
        Idempotent - unloading a domain with no compiled World succeeds and reports that nothing was
        removed. Queries against an unloaded domain report not-compiled until it is compiled again.
        Live consumers (open value subscriptions, connector subscriptions) go quiet rather than
        erroring, and resume on the next compile; the response reports how many there were.
        """)]
    private async Task<string> UnloadDomain(
        [Description("Domain name whose compiled World is unloaded")] string domain)
    {
        // This tool manages its own scope instead of using SendCommand, because consumer counts
        // must be read from the same scope before the unload runs.
        string branch = ResolveBranch();

        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        // Count before unloading: afterwards there is no World left to count.
        var consumers = scope.ServiceProvider.GetService<IWorldConsumerCounts>()?.For(branch, domain)
                        ?? WorldConsumers.None;

        // result.Value is true when a compiled World was removed and false when none existed,
        // which selects the message below.
        var result = await sender.Send(new UnloadDomainCommand(domain, branch, ResolveAuthor()));

        // On failure the consumer counts taken earlier are not reported.
        if (result.IsFailure)
        {
            return JsonSerializer.Serialize(new
            {
                domain,
                branch,
                success = false,
                message = result.Error.Message
            });
        }

        // The dropped-consumer counts are the ones taken before the send, so they appear even when
        // nothing was unloaded; with no IWorldConsumerCounts registered they come from
        // WorldConsumers.None.
        return JsonSerializer.Serialize(new
        {
            domain,
            branch,
            success = true,
            unloaded = result.Value,
            message = result.Value
                ? "The compiled World was unloaded. Its instances no longer count toward the licence."
                : "The domain had no compiled World, so nothing changed.",
            observableConsumersDropped = consumers.Projections,
            connectorConsumersDropped = consumers.ConnectorSubscriptions
        });
    }

    [Description("""
        Check whether a domain's ontology and instance maps have already been compiled into a
        queryable World, WITHOUT triggering a recompile. Reports the cached World's instance,
        property, entity, edge and archetype counts plus when it was compiled when a compiled
        World is cached; reports not-compiled otherwise. Use this before ExecuteCypherQuery to
        decide whether CompileDomain needs to run first, instead of calling CompileDomain just
        to learn state.
        """)]
    private async Task<string> GetWorldStatus(
        [Description("Domain name to check")] string domain)
    {
        string branch = ResolveBranch();
        // A query rather than a command, so no author is needed and nothing is committed.
        var query = new GetWorldStatusQuery(domain, branch);

        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        var result = await sender.Send(query);

        // A failed query yields success=false with the handler's message and no counts.
        if (result.IsFailure)
        {
            return JsonSerializer.Serialize(new
            {
                domain,
                branch,
                success = false,
                message = result.Error.Message
            });
        }

        // Unlike CompileDomain, no functionErrors are reported here; only the cached counts and
        // compile time.
        return JsonSerializer.Serialize(new
        {
            domain,
            branch,
            success = true,
            entityCount = result.Value.EntityCount,
            edgeCount = result.Value.EdgeCount,
            archetypeCount = result.Value.ArchetypeCount,
            instanceCount = result.Value.InstanceCount,
            propertyCount = result.Value.PropertyCount,
            compiledAt = result.Value.CompiledAt
        });
    }

    [Description("""
        Create a new domain. Initializes the domain directory with an empty ontology.jsonld
        that references the atlas-core library (plus any initial libraries given here). After
        creation, use AddDomainImport to wire in further libraries, then use the
        DefineOntologyNodes, DefineOntologyProperties, and DefineOntologyRelationships tools to
        build the domain's schema.
        """)]
    private async Task<string> CreateDomain(
        [Description("Domain name (lowercase, e.g., 'packaging-plant')")] string name,
        [Description("Optional human-authored description, written as rdfs:comment on the domain's root ontology node.")] string? description = null,
        [Description("Optional library names to import into the domain's @context alongside the always-present atlas-core import (e.g. ['isa95', 'equipment-types']).")] IReadOnlyList<string>? libraries = null)
    {
        // Description and libraries pass to the command as given, null included; the reply echoes
        // only the requested name, not anything from the result.
        var command = new CreateDomainCommand(name, ResolveBranch(), ResolveAuthor(), description, libraries);
        return await SendCommand(command, _ => new { name, created = true });
    }

    [Description("""
        Change a domain's OWN description - the human-authored summary listed beside the domain
        and shown in the Catalog. This edits the DOMAIN's metadata, NOT the types inside it: to
        change a type the domain declares, use UpdateOntologyNodes, UpdateOntologyProperties,
        UpdateOntologyRelationships, UpdateOntologyDataTypes, UpdateOntologyEnumTypes or
        UpdateOntologyFunctions instead.
        The description is REQUIRED and replaces the current one in full; pass an empty string to
        clear it. Call ListDomains first when you need to see the current value before overwriting
        it. Returns the description as STORED (trimmed, or null when cleared), which can differ
        from what was sent.
        """)]
    private async Task<string> UpdateDomain(
        [Description("Domain name whose description is being changed")] string domain,
        [Description("The new description. Required - it replaces the current one in full. An empty or whitespace string CLEARS the description; there is no way to leave it unchanged by omitting it, so a description is never dropped by accident.")] string description)
    {
        var command = new UpdateDomainCommand(domain, description, ResolveBranch(), ResolveAuthor());
        // The reply takes domain and description from the result rather than the arguments, so the
        // agent sees the stored form, e.g. a whitespace-only input comes back as null.
        return await SendCommand(command, value => new
        {
            domain = value.Domain,
            description = value.Description,
            updated = true
        });
    }

    [Description("""
        Delete a domain — removes the entire domains/{name} directory (ontology + all instance
        maps) on the current branch. BLOCKED when another domain still imports this domain: the
        result lists every blocking reference (mirroring the API's 409 conflict) so you can detach
        those imports first and retry. This is permanent.
        """)]
    private async Task<string> DeleteDomain(
        [Description("Domain name to delete")] string domain)
    {
        var command = new DeleteDomainCommand(domain, ResolveBranch(), ResolveAuthor());
        // The "domain" label feeds both outcome messages, e.g. "Removed domain 'plant'." or
        // "BLOCKED: domain 'plant' is still imported…".
        return await SendDeleteOutcomeCommand(command, "domain", domain);
    }

    [Description("""
        Add a library import to a domain's ontology. This makes the library's types
        (nodes, properties, relationships) available for use in the domain. The library
        must exist. Returns an error if the import already exists.
        """)]
    private async Task<string> AddDomainImport(
        [Description("Domain name")] string domain,
        [Description("Library name to import")] string library)
    {
        var command = new AddDomainImportCommand(domain, library, ResolveBranch(), ResolveAuthor());
        // As with UpdateDomain, the echoed names come from the result value.
        return await SendCommand(command, value => new
        {
            domain = value.Domain,
            library = value.Library,
            added = true
        });
    }

    [Description("""
        Remove a library import from a domain's ontology. The domain's types that
        reference the library's types may become invalid after removal.
        """)]
    private async Task<string> RemoveDomainImport(
        [Description("Domain name")] string domain,
        [Description("Library name to remove")] string library)
    {
        var command = new RemoveDomainImportCommand(domain, library, ResolveBranch(), ResolveAuthor());
        // The command returns no value, so the success text is built from the arguments up front.
        return await SendVoidCommand(command, $"Removed import '{library}' from domain '{domain}'.");
    }

    [Description("""
        List the libraries a domain depends on, scoped to the current branch — both the DIRECT
        @context imports and the full TRANSITIVE closure the compiler loads (a library pulled in
        only because a directly-imported library imports it). Transitive entries are flagged with
        the importing library, e.g. 'atlas-common (transitive, via zzz-cesmii-vessel)'. Use this
        before AddDomainImport to see everything already available (direct or inherited).
        """)]
    private async Task<string> GetDomainImports(
        [Description("Domain name")] string domain)
    {
        var query = new GetDomainImportsQuery(domain, ResolveBranch());

        // A failure here aborts the whole tool; only the later graph load is allowed to fail
        // quietly.
        var result = await SendQuery(query);

        if (result.IsFailure)
        {
            return $"ERROR: {result.Error.Message}";
        }

        var direct = result.Value;

        // Closure walk over the graph the compiler builds from (GetLibraryImportGraphQuery).
        // BFS from the direct imports; each discovered library records the library that
        // named it. A graph-build failure degrades to "direct only" so the direct imports
        // are still reported.
        var graph = await LoadLibraryImportGraphAsync();

        // seen starts with the direct imports so a library that is both direct and reachable
        // through another import is listed once, as direct. Example: direct [a, b], graph a→[b,
        // c], c→[d] gives "- a", "- b", "- c (transitive, via a)", "- d (transitive, via c)".
        var seen = new HashSet<string>(direct, StringComparer.Ordinal);
        // Each transitive library keeps the first library that named it in breadth-first order;
        // later discoveries are rejected by seen and never overwrite it.
        var via = new Dictionary<string, string>(StringComparer.Ordinal);
        var transitive = new List<string>();
        var queue = new Queue<string>(direct);
        while (queue.Count > 0)
        {
            string current = queue.Dequeue();
            // Libraries with no graph entry, or every library when the graph came back empty, add
            // nothing.
            if (!graph.TryGetValue(current, out var imports)) continue;
            foreach (var transitiveImport in imports)
            {
                // HashSet.Add returns false for anything already seen, which also stops import
                // cycles from looping.
                if (!seen.Add(transitiveImport)) continue;

                via[transitiveImport] = current;
                transitive.Add(transitiveImport);
                queue.Enqueue(transitiveImport);
            }
        }

        // Transitive entries only come from direct ones, so this message appears exactly when the
        // domain has no direct imports.
        if (direct.Count == 0 && transitive.Count == 0)
        {
            return $"Domain '{domain}' has no library imports.";
        }

        // Direct imports keep the order the query returned, followed by transitive ones in
        // discovery order.
        return string.Join("\n",
            direct.Select(library => $"- {library}")
                .Concat(transitive.Select(library => $"- {library} (transitive, via {via[library]})")));
    }

    /// <summary>
    /// The closure graph via the same query the compile side uses on the same branch.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> LoadLibraryImportGraphAsync()
    {
        Result<IReadOnlyDictionary<string, IReadOnlyList<string>>> result;
        // Both a thrown exception and a failed Result fall back to an empty graph, which makes
        // GetDomainImports report direct imports only.
        try
        {
            result = await SendQuery(new GetLibraryImportGraphQuery(ResolveBranch()));
        }
        catch
        {
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        }

        // The empty fallback uses ordinal comparison, matching the ordinal sets the closure walk
        // builds.
        return result.IsSuccess
            ? result.Value
            : new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The scope factory is passed so the dispatcher can create the scope the command runs in.
    /// </summary>
    private Task<string> SendCommand<TValue>(
        IRequest<Result<TValue>> command,
        Func<TValue, object> mapSuccess)
        => AgentCommandDispatcher.SendCommand(_scopeFactory, command, mapSuccess);

    private Task<string> SendVoidCommand(
        IRequest<Result> command,
        string successMessage)
        => AgentCommandDispatcher.SendVoidCommand(_scopeFactory, command, successMessage);

    /// <summary>
    /// The scope is disposed only after the awaited send completes, so the handler's scoped
    /// services stay alive for the whole query.
    /// </summary>
    private async Task<Result<TValue>> SendQuery<TValue>(
        IRequest<Result<TValue>> query)
    {
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        return await sender.Send(query);
    }

    private async Task<string> SendDeleteOutcomeCommand(
        IRequest<Result<DeleteOutcome>> command,
        string entityLabel,
        string name)
    {
        using var scope = _scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        var result = await sender.Send(command);

        if (result.IsFailure)
        {
            // A handler failure is reported as ERROR text, distinct from the BLOCKED outcome
            // below.
            return $"ERROR: {result.Error.Message}";
        }

        // A successful Result can still mean nothing was removed; Deleted separates the two.
        if (result.Value.Deleted)
        {
            return $"Removed {entityLabel} '{name}'.";
        }

        // Each dependent that still references the target becomes one line with its kind, name and
        // reference type, so the agent knows which imports to detach.
        var blockers = string.Join("\n", result.Value.Dependents.Select(d =>
            $"- {d.Kind} '{d.Name}' ({d.ReferenceType})"));
        return $"BLOCKED: {entityLabel} '{name}' is still imported and was NOT removed:\n{blockers}\n" +
               $"Detach these imports first, then retry.";
    }

    /// <summary>
    /// Shared by every tool here, so all of them act on the session's branch.
    /// </summary>
    private string ResolveBranch()
        => AgentBranchScope.RequireBranch(executionContext);

    /// <summary>
    /// Used only for write commands; the status and import-listing reads take no author.
    /// </summary>
    private CommitIdentity ResolveAuthor()
        => CommitIdentity.FromExecutionContext(executionContext);
}
