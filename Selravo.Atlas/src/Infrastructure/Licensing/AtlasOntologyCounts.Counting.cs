using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.Git;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Application.Ontology;
using Selravo.Atlas.Application.V2.Domains.Functions;
using Selravo.Atlas.Application.V2.Domains.Nodes;
using Selravo.Atlas.Application.V2.Domains.Properties;
using Selravo.Atlas.Application.V2.Domains.Relationships;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Infrastructure.Sessions;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Selravo.Atlas.Infrastructure.Licensing;

/// <summary>
/// Counts the licensed Types and Instances for the tracker (#1143).
///
/// <para><b>Every Type number here is a sum over the stored compiled-world records</b>, with draft branches
/// left out. Each measured world's ontology is counted from that world itself: draft read routing is
/// suspended while counting, so a session's draft route never redirects a measured world's query.</para>
///
/// <para><b>The tracker's Types and Instances are these totals, not the named rows summed</b> (#1197).</para>
///
/// <para>Every entity type, every relationship type, and every property definition in a measured world
/// counts. Property <i>values</i> are a separate measure, counted with the graph's roles on the usage
/// summary (#1145).</para>
///
/// <para>Instance counts come from the in-memory world cache; a world that is not cached contributes
/// zero.</para>
/// </summary>
public sealed class AtlasOntologyCounts
{
    private readonly ISender _sender;
    private readonly IConnectorRegistry _connectorRegistry;
    private readonly ICompiledWorldRecordStore _worldRecordStore;
    private readonly IWorldCache? _worldCache;

    public AtlasOntologyCounts(
        ISender sender,
        IConnectorRegistry connectorRegistry,
        ICompiledWorldRecordStore worldRecordStore,
        IWorldCache? worldCache = null)
    {
        _sender = sender;
        _connectorRegistry = connectorRegistry;
        _worldRecordStore = worldRecordStore;
        _worldCache = worldCache;
    }

    /// <summary>
    /// The licensed Type kinds themselves: the entity types, relationship types, and property definitions
    /// summed over every measured (non-draft) compiled world. Any draft route in force is suspended for the
    /// duration of the count.
    /// </summary>
    public async Task<OntologyTypeCounts> CountLicensedTypeKindsAsync(CancellationToken cancellationToken)
    {
        // Suspending routing for the whole count keeps every world's queries pointed at that
        // world; the scope ends when the method returns, even on an exception or cancellation.
        using var _ = DraftReadRouting.Suspend();

        var counts = OntologyTypeCounts.Empty;

        // Each measured world is counted once.
        foreach (var (branch, domain) in MeasuredWorlds())
        {
            // Worlds are awaited one after another, so a world whose queries fail adds an empty
            // count and the sum carries on with the rest.
            counts += await CountTypesInAsync(domain, branch, cancellationToken);
        }

        return counts;
    }

    /// <summary>The total number of licensed Types — the sum of the three Type kinds.</summary>
    public async Task<int> CountLicensedTypesAsync(CancellationToken cancellationToken) =>
        (await CountLicensedTypeKindsAsync(cancellationToken)).Total;

    /// <summary>
    /// The licensed Type count after <paramref name="domain"/> on <paramref name="branch"/> is recompiled.
    /// Every other measured world is counted the same way <see cref="CountLicensedTypeKindsAsync"/> counts it;
    /// the recompiled world is skipped in that pass and counted once separately, so it contributes exactly once
    /// whether or not it is among the measured worlds.
    /// </summary>
    public async Task<int> CountLicensedTypesAfterCompileAsync(
        string domain,
        string branch,
        CancellationToken cancellationToken)
    {
        using var _ = DraftReadRouting.Suspend();

        var counts = OntologyTypeCounts.Empty;

        foreach (var (measuredBranch, measuredDomain) in MeasuredWorlds())
        {
            // Ordinal comparison is used, so a world whose name differs from the recompiled one
            // only by case is still counted in this pass as a separate world.
            if (string.Equals(measuredDomain, domain, StringComparison.Ordinal) &&
                string.Equals(measuredBranch, branch, StringComparison.Ordinal))
            {
                continue;
            }

            counts += await CountTypesInAsync(measuredDomain, measuredBranch, cancellationToken);
        }

        // The recompiled world is added after the loop, so it counts once even when the store has
        // no record of it yet; with three measured worlds including it, the loop adds two and this
        // line adds the third.
        counts += await CountTypesInAsync(domain, branch, cancellationToken);
        return counts.Total;
    }

    /// <summary>
    /// The stored world records that answer a Types read, each as the distinct <c>(branch, domain)</c> its
    /// ontology query runs against. Draft worlds are left out.
    /// </summary>
    private IEnumerable<(string Branch, string Domain)> MeasuredWorlds()
    {
        // Distinct removes stored records that share a branch and domain, so a world with two
        // records is not counted twice.
        return _worldRecordStore.LoadAll()
            .Where(r => !DraftSessionNaming.IsDraftBranch(r.Branch))
            .Select(r => (r.Branch, r.Domain))
            .Distinct();
    }

    /// <summary>
    /// Counts the Type kinds a single world defines. Callers suspend draft routing beforehand, so the figure
    /// is read from the measured world itself. A failure of the node, relationship, or property query yields
    /// an empty count.
    /// </summary>
    private async Task<OntologyTypeCounts> CountTypesInAsync(
        string domain,
        string branch,
        CancellationToken cancellationToken)
    {
        var nodes = await _sender.Send(new GetDomainNodesQuery(domain, branch), cancellationToken);
        var relationships = await _sender.Send(new GetDomainRelationshipsQuery(domain, branch), cancellationToken);
        var properties = await _sender.Send(new GetDomainPropertiesQuery(domain, branch), cancellationToken);

        // All three queries must succeed: a world with any failure adds zero rather than a partial
        // figure, so a transient failure can lower the total.
        if (nodes.IsFailure || relationships.IsFailure || properties.IsFailure)
        {
            return OntologyTypeCounts.Empty;
        }

        // A world whose function query fails still counts its Types, with no function definitions.
        var functions = await _sender.Send(new GetDomainFunctionsQuery(domain, branch), cancellationToken);
        var functionDefinitions = functions.IsSuccess
            ? functions.Value
            : Array.Empty<Persistence.Models.FunctionDefinition>();

        return AuthoredOntologyCounts.Count(
            nodes.Value, relationships.Value, properties.Value, functionDefinitions);
    }

    /// <summary>
    /// The instance counts across the cached compiled worlds, read from the global compiled-world cache.
    /// These are the live, materialized worlds — never a stored figure.
    /// </summary>
    /// <remarks>
    /// Every non-draft world in the cache is counted; draft worlds are skipped. Without a cache the counts
    /// are zero.
    /// </remarks>
    public CompiledInstanceCounts CompiledInstanceQuantities()
    {
        if (_worldCache is null)
        {
            // A default count is all zeros, which matches a world that is not cached.
            return default;
        }

        var total = default(CompiledInstanceCounts);

        foreach (var (branch, domain, _) in _worldCache.List())
        {
            // Draft worlds are identified by their branch name and are not metered.
            if (DraftSessionNaming.IsDraftBranch(branch))
            {
                continue;
            }

            // The cache can drop a world between List and Get, so a null here is skipped and that
            // world adds nothing.
            var world = _worldCache.Get(branch, domain);
            if (world is not null)
            {
                total += CompiledInstanceCounts.Of(world);
            }
        }

        return total;
    }

    /// <summary>
    /// Everything a tracker (#1143) measures, in one place: the structural counts and the compiled instance
    /// counts.
    /// </summary>
    /// <remarks>
    /// <b>Types and Instances are licensed totals</b> (#1197).
    /// <para>
    /// The Type figures are the per-kind sums over the measured worlds, as in
    /// <see cref="CountLicensedTypeKindsAsync"/>.
    /// </para>
    /// The instance figures come from the cache-served compiled worlds — never from compiling on demand.
    /// </remarks>
    public async Task<AtlasOntologyCountsSnapshot> MeasureAsync(CancellationToken cancellationToken)
    {
        // The scope covers every query in the measurement, including the domain, branch, library
        // and commit reads below.
        using var _ = DraftReadRouting.Suspend();

        // The measurement is not a navigation target: a session's draft route must not change what gets
        // counted.
        var domains = await _sender.Send(new GetAllDomainsQuery(null), cancellationToken);
        // A failed domain query reports zero domains and does not fail the snapshot.
        var domainCount = domains.IsSuccess ? domains.Value.Count() : 0;

        var types = OntologyTypeCounts.Empty;
        foreach (var (branch, domain) in MeasuredWorlds())
        {
            types += await CountTypesInAsync(domain, branch, cancellationToken);
        }

        // Instance figures come from the cache alone, so a world that is stored but not resident
        // counts its Types here but no instances.
        var aBox = CompiledInstanceQuantities();

        // Connectors are a running-process figure: the registry's current snapshot (#1191).
        var connectorCount = _connectorRegistry.Snapshot().Count;

        // Worlds counts the records in the compiled-world store (#1223), not how many are resident in
        // this process's cache.
        var loadedWorlds = _worldRecordStore.LoadAll().Count;

        // Libraries are institutional authored content, not an instance measure (#1198). Counted from the
        // trunk alone: a Draft's overlay carries its own content, and counting that would make the metric
        // depend on which head measured it.
        var branches = await _sender.Send(new GetGitBranchesQuery(), cancellationToken);
        var branchList = branches.IsSuccess && branches.Value is not null
            ? branches.Value
            : Array.Empty<GitBranchInfo>();
        var branchCount = branchList.Count;
        // Without a default branch the trunk is null, and the library and commit counts stay at
        // zero.
        var trunk = branchList.FirstOrDefault(b => b.IsDefault)?.Name;
        var libraryCount = 0;
        var commitCount = 0;
        if (trunk is not null)
        {
            var libraries = await _sender.Send(new GetAllLibrariesQuery(trunk), cancellationToken);
            libraryCount = libraries.IsSuccess && libraries.Value is not null
                ? libraries.Value.Count
                : 0;

            // Commits measure the trunk's history (#1198): a branch's un-merged work never contributes,
            // its merge can.
            var commits = await _sender.Send(new GetCommitCountQuery(trunk), cancellationToken);
            // A failed commit query reports zero and does not fail the snapshot.
            commitCount = commits.IsSuccess ? commits.Value : 0;
        }

        // Version is not measured here (#1268): its source is AtlasVersion.AssemblyBuild.
        return new AtlasOntologyCountsSnapshot(
            domainCount,
            types.EntityTypes,
            types.RelationshipTypes,
            types.PropertyTypes,
            ConnectorCount: connectorCount,
            WorldCount: loadedWorlds,
            InstanceCount: aBox.Entities,
            AuthoredEntityTypeCount: types.EntityTypes,
            LibraryCount: libraryCount,
            BranchCount: branchCount,
            CommitCount: commitCount,
            EdgeCount: aBox.Relationships,
            PropertyInstanceCount: aBox.Properties);
    }
}
