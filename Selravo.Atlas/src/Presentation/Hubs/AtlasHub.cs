using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Live-subscription hub over the compiled world for one branch + domain,
/// pinned for the life of the connection by the URL
/// <c>/hubs/v1/branches/{branch}/domains/{domain}/subscribe</c>. A client
/// invokes one streaming method per query shape; each streams an initial
/// snapshot (the pinned world projected onto active rows) followed by a
/// <see cref="ValueRowSetDto"/> delta per committed batch that carries the
/// shape.
/// </summary>
public sealed partial class AtlasHub : Hub
{
	// HubCallerContext.Items keys — pinning is established in
	// OnConnectedAsync, so it isn't a constructor dependency.
	private const string BranchItemsKey = "atlas.values.branch";
	private const string DomainItemsKey = "atlas.values.domain";

	private readonly IValueSubscriptionResolver _resolver;
	private readonly IValueSubscriptionRegistry _registry;
	private readonly IWorldCache _worldCache;
	private readonly IWorldCacheEvents _worldCacheEvents;
	private readonly IPropertyChangeBus _bus;
	private readonly IAtlasHubAuthorizer _authorizer;
	private readonly IPropertyRetrievalServiceFactory _retrievalFactory;
	private readonly IInstanceProjectionLifecycle _projectionLifecycle;
	private readonly Microsoft.Extensions.Logging.ILogger<AtlasHub> _log;

	/// <summary>
	/// One day in DateTime ticks: 24 × 3600 × 10,000,000 = 864,000,000,000.
	/// </summary>
	private const long SliceTicks = 864000000000L;
	private const string AtomicAxisFallback = "Timestamp";

	public AtlasHub(
		IValueSubscriptionResolver resolver,
		IValueSubscriptionRegistry registry,
		IWorldCache worldCache,
		IWorldCacheEvents worldCacheEvents,
		IPropertyChangeBus bus,
		IAtlasHubAuthorizer authorizer,
		IPropertyRetrievalServiceFactory retrievalFactory,
		Microsoft.Extensions.Logging.ILogger<AtlasHub> log,
		IInstanceProjectionLifecycle projectionLifecycle)
	{
		_resolver = resolver;
		_registry = registry;
		_worldCache = worldCache;
		_worldCacheEvents = worldCacheEvents;
		_bus = bus;
		_authorizer = authorizer;
		_retrievalFactory = retrievalFactory;
		_projectionLifecycle = projectionLifecycle;
		_log = log;
	}

	public override async Task OnConnectedAsync()
	{
		// We always delegate to the authorizer; a rejected connection is
		// aborted.
		var http = Context.GetHttpContext()
			?? throw new Microsoft.AspNetCore.SignalR.HubException("No HTTP context on the SignalR connection.");

		// Authorization runs before the route is parsed, so a rejected connection never reaches
		// the world cache.
		var allowed = await _authorizer.AuthorizeConnectionAsync(Context, Context.ConnectionAborted);
		if (!allowed)
		{
			// After Abort, the method returns without calling base.OnConnectedAsync or setting the
			// pinned items.
			Context.Abort();
			return;
		}

		// HttpRequest.Path is the DECODED URL path, so escaped characters
		// (e.g. '%2B') are already unescaped here. Recover the
		// raw target so the route segments are unescaped exactly once below;
		// unescaping a decoded path would mutate any literal '%HH'.
		var path = RawRequestPath(http) ?? http.Request.Path.Value;
		var route = ExtractRoute(path)
			?? throw new HubException("Hub URL must match /hubs/v1/branches/{branch}/domains/{domain}/subscribe.");
		var (branch, domain) = route;

		// The world must already be compiled at connect time. Without this check, every streaming
		// method would fail later while resolving.
		if (_worldCache.Get(branch, domain) is null)
			throw new HubException($"World ({branch}/{domain}) is not compiled. Reconnect after a successful compile.");

		// Item bag survives across streaming invocations on this connection.
		Context.Items[BranchItemsKey] = branch;
		Context.Items[DomainItemsKey] = domain;
		await base.OnConnectedAsync();
	}

	/// <summary>
	/// The request path from the raw request target (query stripped, application
	/// path base stripped), left in its wire (percent-encoded) form for
	/// <see cref="ExtractRoute"/> to decode exactly once. Returns null when no
	/// raw target is available (callers fall back to the decoded path).
	/// </summary>
	private static string? RawRequestPath(HttpContext http)
	{
		// RawTarget is the request target as it came over the wire, so it is still
		// percent-encoded. Without it, callers fall back to the decoded Request.Path.
		var raw = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()?.RawTarget;
		if (string.IsNullOrEmpty(raw)) return null;
		// The query string is cut off at the first '?'. This keeps query text from being read as
		// route segments.
		var q = raw.IndexOf('?', StringComparison.Ordinal);
		var path = q >= 0 ? raw.Substring(0, q) : raw;
		var pathBase = http.Request.PathBase.Value;
		// PathBase is compared ordinally against the raw path. If the base itself was escaped on
		// the wire, it will not match and is left in place. ExtractRoute then rejects the path
		// because parts[0] is no longer "hubs".
		if (!string.IsNullOrEmpty(pathBase)
			&& path.StartsWith(pathBase, StringComparison.Ordinal))
			path = path.Substring(pathBase.Length);
		return path;
	}

	internal static (string Branch, string Domain)? ExtractRoute(string? path)
	{
		if (string.IsNullOrEmpty(path)) return null;
		// The path is split into segments at raw '/' characters before
		// percent-decoding, so an escaped '%2F' inside a segment survives as
		// one segment. Each value is decoded ONCE, per segment.
		var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
		// Expected: hubs/v1/branches/{branch}/domains/{domain}/subscribe
		if (parts.Length < 7) return null;
		if (!string.Equals(parts[0], "hubs", StringComparison.Ordinal)) return null;
		if (!string.Equals(parts[1], "v1", StringComparison.Ordinal)) return null;
		if (!string.Equals(parts[2], "branches", StringComparison.Ordinal)) return null;
		if (!string.Equals(parts[4], "domains", StringComparison.Ordinal)) return null;
		if (!string.Equals(parts[6], "subscribe", StringComparison.Ordinal)) return null;
		// Branch and domain are unescaped here and only here. Example: "x%252B" decodes once to
		// "x%2B".
		var branch = Uri.UnescapeDataString(parts[3]);
		var domain = Uri.UnescapeDataString(parts[5]);
		return (branch, domain);
	}

	/// <summary>
	/// Pinned (branch, domain) for this connection — set in
	/// OnConnectedAsync, which precedes every streaming method invocation.
	/// </summary>
	private (string Branch, string Domain) Pinned() =>
		((string)Context.Items[BranchItemsKey]!, (string)Context.Items[DomainItemsKey]!);

	public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstanceProperty(
		string instanceUri,
		string propertyUri,
		bool includeWatermarks,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(instanceUri);
		ArgumentNullException.ThrowIfNull(propertyUri);
		var (branch, domain) = Pinned();

		var resolution = _resolver.ResolveInstanceProperty(branch, domain, instanceUri, propertyUri)
			?? throw new HubException($"Could not resolve ({branch}/{domain}, {instanceUri}, {propertyUri}).");

		// A compound URI subscribes to the compound GROUP and is delivered as
		// a compound row so the client can deserialize the struct; a plain
		// scalar URI keeps the scalar snapshot + delta path. A SOURCED
		// composite also subscribes to its GROUP and is delivered as a
		// compound row assembled from its per-field leaves.
		var world = resolution.Cached.World;
		// Both checks use the resolved component id. The sourced-composite branch is tested first,
		// so it wins when both apply.
		var isCompound = world.IsCompoundPropertyUri(resolution.ComponentId);
		var isSourcedComposite =
			world.TryGetCompositeEntityBinding(resolution.ComponentId, out var sourcedComposite)
			&& sourcedComposite != null
			&& CompositeSourcing.IsSourcedPerField(world, resolution.EntityId, resolution.ComponentId);
		string group;
		Func<IEnumerable<ValueRowSetDto>> snapshot;
		if (isSourcedComposite)
		{
			var leaves = RowSetBuilder.FlattenCompositeLeaves(world, sourcedComposite!);
			group = AtlasHubGroupNames.InstanceCompositeProperty(branch, domain, instanceUri, propertyUri);
			// Each snapshot is a lambda, so it is built only when StreamLive enumerates it, after
			// BeginSessionAsync has joined the group.
			snapshot = () => [BuildInstanceCompositeSnapshot(resolution, leaves, includeWatermarks)];
		}
		else if (isCompound)
		{
			group = AtlasHubGroupNames.InstanceCompoundProperty(branch, domain, instanceUri, propertyUri);
			snapshot = () => [BuildInstanceCompoundSnapshot(resolution, propertyUri, includeWatermarks)];
		}
		else
		{
			group = AtlasHubGroupNames.InstanceProperty(branch, domain, instanceUri, propertyUri);
			snapshot = () => [BuildInstancePropertySnapshot(resolution, propertyUri, includeWatermarks)];
		}
		// Watermark subscribers get their own group name. This keeps the two variants of the same
		// shape on separate groups.
		var groupName = includeWatermarks
			? AtlasHubGroupNames.WithWatermarks(group)
			: group;

		return StreamLive(groupName, ct2 => SyncSnapshot(snapshot(), ct2), null, ct);
	}

	public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstance(
		string instanceUri,
		bool emitFullRow,
		bool includeWatermarks,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(instanceUri);
		var (branch, domain) = Pinned();

		var resolution = _resolver.ResolveInstance(branch, domain, instanceUri)
			?? throw new HubException($"Could not resolve ({branch}/{domain}, {instanceUri}).");

		// emitFullRow picks the group: the full-entity group, or its
		// delta-only variant.
		var baseGroup = AtlasHubGroupNames.Instance(branch, domain, instanceUri);
		// Delta-only subscribers use the WithDelta group and carry no worker key.
		var typedGroup = emitFullRow ? baseGroup : AtlasHubGroupNames.WithDelta(baseGroup);
		var groupName = includeWatermarks
			? AtlasHubGroupNames.WithWatermarks(typedGroup)
			: typedGroup;

		// Only full-row subscribers bind a worker.
		FullRowWorkerKey? workerKey = emitFullRow
			? new FullRowWorkerKey(branch, domain, IsType: false, instanceUri)
			: null;

		// emitFullRow=true streams projected full-entity rows aligned to each
		// row's tick; emitFullRow=false keeps the point-in-time snapshot.
		return StreamLive(
			groupName,
			ct2 => emitFullRow
				? AlignedInstanceSnapshot(resolution, includeWatermarks, ct2)
				: SyncSnapshot([BuildInstanceSnapshot(resolution, includeWatermarks)], ct2),
			workerKey,
			ct);
	}

	public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstancePropertyOfType(
		string typeUri,
		string propertyUri,
		bool includeWatermarks,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(typeUri);
		ArgumentNullException.ThrowIfNull(propertyUri);
		var (branch, domain) = Pinned();

		var resolution = _resolver.ResolveTypeProperty(branch, domain, typeUri, propertyUri)
			?? throw new HubException($"Could not resolve ({branch}/{domain}, {typeUri}, {propertyUri}).");

		// Composite and compound URIs route to their own groups and
		// snapshots by declared type; everything else is a scalar property.
		var world = resolution.Cached.World;
		var isCompound = world.IsCompoundPropertyUri(resolution.ComponentId);
		// On the type side, any composite binding routes to the composite snapshot. No per-field
		// sourcing check is done here.
		var isComposite = world.TryGetCompositeEntityBinding(resolution.ComponentId, out var composite) && composite != null;
		string typeGroup;
		Func<IEnumerable<ValueRowSetDto>> snapshot;
		if (isComposite)
		{
			var leaves = RowSetBuilder.FlattenCompositeLeaves(world, composite!);
			typeGroup = AtlasHubGroupNames.TypeCompositeProperty(branch, domain, typeUri, propertyUri);
			snapshot = () => SnapshotTypeComposite(resolution, leaves, includeWatermarks);
		}
		else if (isCompound)
		{
			typeGroup = AtlasHubGroupNames.TypeCompoundProperty(branch, domain, typeUri, propertyUri);
			snapshot = () => SnapshotTypeCompoundProperty(resolution, propertyUri, includeWatermarks);
		}
		else
		{
			typeGroup = AtlasHubGroupNames.TypeProperty(branch, domain, typeUri, propertyUri);
			snapshot = () => SnapshotTypeProperty(resolution, propertyUri, includeWatermarks);
		}
		var typedGroupName = includeWatermarks
			? AtlasHubGroupNames.WithWatermarks(typeGroup)
			: typeGroup;

		return StreamLive(typedGroupName, ct2 => SyncSnapshot(snapshot(), ct2), null, ct);
	}

	public IAsyncEnumerable<ValueRowSetDto> SubscribeToInstanceOfType(
		string typeUri,
		bool emitFullRow,
		bool includeWatermarks,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(typeUri);
		var (branch, domain) = Pinned();

		var resolution = _resolver.ResolveType(branch, domain, typeUri)
			?? throw new HubException($"Could not resolve ({branch}/{domain}, {typeUri}).");

		var baseGroup = AtlasHubGroupNames.Type(branch, domain, typeUri);
		var typedGroup = emitFullRow ? baseGroup : AtlasHubGroupNames.WithDelta(baseGroup);
		var groupName = includeWatermarks
			? AtlasHubGroupNames.WithWatermarks(typedGroup)
			: typedGroup;
		FullRowWorkerKey? workerKey = emitFullRow
			? new FullRowWorkerKey(branch, domain, IsType: true, typeUri)
			: null;

		// Same full-row alignment as the instance handler.
		return StreamLive(
			groupName,
			ct2 => emitFullRow
				? AlignedTypeSnapshot(resolution, includeWatermarks, ct2)
				: SyncSnapshot(SnapshotType(resolution, includeWatermarks), ct2),
			workerKey,
			ct);
	}

	/// <summary>
	/// Streams the compiled type description of <paramref name="typeUri"/>,
	/// then the full description again on every change that touches the
	/// type. Evaluated against the cached compiled world.
	/// </summary>
	public IAsyncEnumerable<TypeDescriptionDto> SubscribeToTypeDescription(
		string typeUri,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(typeUri);
		// Seed description, then one per re-materialisation that changes the type's shape.
		return StreamTypeAsync(typeUri, ct);
	}

	private IAsyncEnumerable<ValueRowSetDto> StreamLive(
		string key,
		Func<CancellationToken, IAsyncEnumerable<ValueRowSetDto>> snapshot,
		FullRowWorkerKey? workerKey,
		CancellationToken ct)
		// The live feed is registered before the snapshot runs, and the full-row worker (when
		// there is one) is held for the life of the stream.
		=> SnapshotThenLiveAsync(key, snapshot, workerKey, ct);

	/// <summary>
	/// Wraps an initial-snapshot enumerable as an async stream, checking for
	/// cancellation before its synchronous traversal.
	/// </summary>
	private static async IAsyncEnumerable<ValueRowSetDto> SyncSnapshot(
		IEnumerable<ValueRowSetDto> rows,
		[EnumeratorCancellation] CancellationToken ct)
	{
		// Cancellation is checked only once, before traversal starts. A long batched type snapshot
		// does not check again between batches.
		ct.ThrowIfCancellationRequested();
		foreach (var row in rows)
			yield return row;
	}

	/// <summary>
	/// Aligned full-row snapshot for one instance: projected series and
	/// constants, merged with the collection watermarks, one batch per
	/// ordered row set.
	/// </summary>
	private async IAsyncEnumerable<ValueRowSetDto> AlignedInstanceSnapshot(
		InstanceResolution resolution,
		bool includeWatermarks,
		[EnumeratorCancellation] CancellationToken ct)
	{
		var world = resolution.Cached.World;
		var retrieval = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);
		var (series, constants) = InstanceProjection.EnumerateUnits(world, resolution.Archetype);
		// One timestamp serves as the snapshot instant and the emit time.
		var now = DateTime.UtcNow.Ticks;
		var row = await InstanceProjection.SnapshotRowAsync(retrieval, resolution.EntityId, series, constants, now, ct);
		// An instance with no snapshot row yields no batch at all, not even an empty row set.
		if (row is null) yield break;

		var instanceUri = RowSetBuilder.ResolveInstanceUri(world, resolution.EntityId);
		yield return AlignedBatch(series, constants,
			[(instanceUri, new[] { row })],
			includeWatermarks, now);
	}

	private async IAsyncEnumerable<ValueRowSetDto> AlignedTypeSnapshot(
		TypeResolution resolution,
		bool includeWatermarks,
		[EnumeratorCancellation] CancellationToken ct)
	{
		// The batched per-instance snapshot of every instance of the type.
		await foreach (var batch in StreamTypeSnapshot(resolution, includeWatermarks, ct))
			yield return batch;
	}

	private static ValueRowSetDto AlignedBatch(
		IReadOnlyList<InstanceProjection.SeriesUnit> series,
		IReadOnlyList<InstanceProjection.ConstantUnit> constants,
		IReadOnlyList<(string InstanceUri, IReadOnlyList<PointNormalizer.AlignedRow> Rows)> perEntity,
		bool includeWatermarks,
		long now)
	{
		var rs = InstanceProjection.BuildAlignedRowset(series, constants, perEntity,
			typeMode: true, now);
		// The watermarks are dropped after the rowset is built, not before. Projection is
		// therefore the same whether or not the client asked for watermarks.
		return includeWatermarks ? rs : rs with { Watermarks = null };
	}

	private ValueRowSetDto BuildInstancePropertySnapshot(
		InstancePropertyResolution resolution,
		string propertyUri,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;
		var (_, row) = world.GetEntity(resolution.EntityId);

		// A missing column throws here. The type-wide scalar snapshot instead yields nothing for
		// the same case.
		var column = resolution.Archetype.GetColumnUntyped(resolution.ComponentId)
			?? throw new HubException("Archetype has no SoA column for " + propertyUri + ".");

		var diag = _bus.GetDiagnostics(resolution.EntityId, resolution.ComponentId);

		// Stamp the per-component XSD range on the snapshot's single
		// column so readers can decode without parsing the URI.
		var xsdRange = RowSetBuilder.GetColumnXsdRange(world, resolution.Archetype, resolution.ComponentId);
		return new ValueRowSetDto(
			InstanceUris: null,
			Rows: RowSetBuilder.SingleColumn(propertyUri, column, row, xsdRange),
			Watermarks: includeWatermarks ? [diag.LastWatermarkT] : null,
			T: DateTime.UtcNow.Ticks);
	}

	private ValueRowSetDto BuildInstanceCompoundSnapshot(
		InstancePropertyResolution resolution,
		string propertyUri,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;

		if (!world.TryGetCompoundPropertyBinding(resolution.Archetype, resolution.ComponentId, out var binding)
			|| binding == null)
		{
			throw new HubException(
				"Compound property '" + propertyUri + "' has no leaf binding.");
		}

		// The leaf order follows the dictionary's value order. The compound row and the watermark
		// minimum both use this one array.
		var leafCompIds = binding.LeafPathToCompId.Values.ToArray();
		var compoundRow = RowSetBuilder.CompoundRow(world, resolution.EntityId, resolution.Archetype, leafCompIds);
		var minW = MinLeafWatermark(resolution.EntityId, leafCompIds);

		return new ValueRowSetDto(
			InstanceUris: null,
			Rows: compoundRow,
			Watermarks: includeWatermarks ? [minW] : null,
			T: DateTime.UtcNow.Ticks);
	}

	/// <summary>
	/// SOURCED composite: one instance-scoped compound-shaped row from
	/// per-field sourced leaves. Watermark is the min leaf watermark.
	/// </summary>
	private ValueRowSetDto BuildInstanceCompositeSnapshot(
		InstancePropertyResolution resolution,
		int[] leafComponentIds,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;
		var compoundRow = RowSetBuilder.CompoundRow(world, resolution.EntityId, resolution.Archetype, leafComponentIds);
		var minW = MinLeafWatermark(resolution.EntityId, leafComponentIds);
		return new ValueRowSetDto(
			InstanceUris: null,
			Rows: compoundRow,
			Watermarks: includeWatermarks ? [minW] : null,
			T: DateTime.UtcNow.Ticks);
	}

	private ValueRowSetDto BuildInstanceSnapshot(
		InstanceResolution resolution,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;
		// The watermark here is the minimum across the archetype for this entity.
		var minWatermark = MinWatermarkAcrossArchetype(
			world, resolution.EntityId, resolution.Archetype);
		var compoundRow = RowSetBuilder.FullRow(world, resolution.EntityId, resolution.Archetype);
		return new ValueRowSetDto(
			InstanceUris: null,
			Rows: compoundRow,
			Watermarks: includeWatermarks ? [minWatermark] : null,
			T: DateTime.UtcNow.Ticks);
	}

	/// <summary>
	/// Snapshot all instances of the resolved type — every entity in this
	/// world whose archetype ID matches the type's. Batched 100 per
	/// <see cref="ValueRowSetDto"/> so wire frames stay bounded.
	/// </summary>
	private IEnumerable<ValueRowSetDto> SnapshotTypeProperty(
		TypePropertyResolution resolution,
		string propertyUri,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;
		var archetypeId = resolution.Archetype.Id;
		var column = resolution.Archetype.GetColumnUntyped(resolution.ComponentId);
		// A type with no column for the component yields an empty snapshot rather than an error.
		if (column is null) yield break;

		var matchingEntities = new List<int>(capacity: 100);
		// Entity ids are scanned from 0 to EntityCount. Matching is by archetype id only, so an
		// entity's order within a batch follows its id.
		for (int entityId = 0; entityId < world.EntityCount; entityId++)
		{
			if (world.GetArchetypeId(entityId) != archetypeId) continue;
			matchingEntities.Add(entityId);

			// Batches hold at most 100 entities. Example: 250 matches produce batches of 100, 100
			// and 50.
			if (matchingEntities.Count == 100)
			{
				yield return BuildBatchedRowSet(propertyUri, world, resolution.Archetype,
					resolution.ComponentId, matchingEntities, includeWatermarks);
				// The same list is reused for the next batch. This is correct only if
				// BuildBatchedRowSet does not keep a reference to it.
				matchingEntities.Clear();
			}
		}

		// The final partial batch is flushed here. When nothing matches, no batch is sent.
		if (matchingEntities.Count > 0)
		{
			yield return BuildBatchedRowSet(propertyUri, world, resolution.Archetype,
				resolution.ComponentId, matchingEntities, includeWatermarks);
		}
	}

	/// <summary>
	/// Typed-side compound snapshot: each instance's compound value as a
	/// batched compound row, sibling-style with
	/// <see cref="SnapshotTypeProperty"/>'s scalar snapshot.
	/// </summary>
	private IEnumerable<ValueRowSetDto> SnapshotTypeCompoundProperty(
		TypePropertyResolution resolution,
		string compoundUri,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;

		if (!world.TryGetCompoundPropertyBinding(resolution.Archetype, resolution.ComponentId, out var binding)
			|| binding == null)
		{
			throw new HubException(
				"Compound property '" + compoundUri + "' has no leaf binding.");
		}

		var leafCompIds = binding.LeafPathToCompId.Values.ToArray();
		var archetype = resolution.Archetype;
		var archetypeId = archetype.Id;

		var matchingEntities = new List<int>(capacity: 100);
		for (int entityId = 0; entityId < world.EntityCount; entityId++)
		{
			if (world.GetArchetypeId(entityId) != archetypeId) continue;
			matchingEntities.Add(entityId);

			if (matchingEntities.Count == 100)
			{
				yield return BuildTypeCompoundBatch(
					world, archetype, leafCompIds, matchingEntities, includeWatermarks);
				// The list is reused after each batch, which is possible because
				// BuildTypeCompoundBatch copies the ids into its own arrays.
				matchingEntities.Clear();
			}
		}

		if (matchingEntities.Count > 0)
		{
			yield return BuildTypeCompoundBatch(
				world, archetype, leafCompIds, matchingEntities, includeWatermarks);
		}
	}

	/// <summary>
	/// SOURCED composite type snapshot (same batching as
	/// <see cref="SnapshotTypeProperty"/>), each row assembled from per-field
	/// sourced leaves.
	/// </summary>
	private IEnumerable<ValueRowSetDto> SnapshotTypeComposite(
		TypePropertyResolution resolution,
		int[] leafComponentIds,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;
		var archetype = resolution.Archetype;
		var archetypeId = archetype.Id;

		var matchingEntities = new List<int>(capacity: 100);
		for (int entityId = 0; entityId < world.EntityCount; entityId++)
		{
			if (world.GetArchetypeId(entityId) != archetypeId) continue;
			matchingEntities.Add(entityId);

			if (matchingEntities.Count == 100)
			{
				yield return BuildTypeCompoundBatch(
					world, archetype, leafComponentIds, matchingEntities, includeWatermarks);
				matchingEntities.Clear();
			}
		}

		if (matchingEntities.Count > 0)
		{
			yield return BuildTypeCompoundBatch(
				world, archetype, leafComponentIds, matchingEntities, includeWatermarks);
		}
	}

	private IEnumerable<ValueRowSetDto> SnapshotType(
		TypeResolution resolution,
		bool includeWatermarks)
	{
		var world = resolution.Cached.World;
		var archetype = resolution.Archetype;
		var archetypeId = archetype.Id;

		var matchingEntities = new List<int>(capacity: 100);
		for (int entityId = 0; entityId < world.EntityCount; entityId++)
		{
			if (world.GetArchetypeId(entityId) != archetypeId) continue;
			matchingEntities.Add(entityId);

			if (matchingEntities.Count == 100)
			{
				yield return BuildTypeInitialBatch(world, archetype, matchingEntities, includeWatermarks);
				matchingEntities.Clear();
			}
		}

		if (matchingEntities.Count > 0)
		{
			yield return BuildTypeInitialBatch(world, archetype, matchingEntities, includeWatermarks);
		}
	}

	private ValueRowSetDto BuildTypeCompoundBatch(
		World world, Archetype archetype, int[] leafCompIds, List<int> entityIds, bool includeWatermarks)
	{
		var rows = new int[entityIds.Count];
		for (int i = 0; i < entityIds.Count; i++)
			rows[i] = world.GetLocation(entityIds[i]).Row;

		var batchRow = RowSetBuilder.CompoundRowsMulti(world, archetype, leafCompIds, rows);

		var uris = new string[entityIds.Count];
		// Watermark arrays are parallel to uris, one minimum leaf watermark per instance.
		var watermarks = includeWatermarks ? new long[entityIds.Count] : null;
		for (int i = 0; i < entityIds.Count; i++)
		{
			uris[i] = RowSetBuilder.ResolveInstanceUri(world, entityIds[i]);
			if (watermarks != null)
				watermarks[i] = MinLeafWatermark(entityIds[i], leafCompIds);
		}

		return new ValueRowSetDto(
			InstanceUris: uris,
			Rows: batchRow,
			Watermarks: watermarks,
			T: DateTime.UtcNow.Ticks);
	}

	private long MinLeafWatermark(int entityId, int[] leafComponentIds)
	{
		// Starts at long.MaxValue so any real leaf watermark replaces it. If there are no leaves,
		// nothing replaces it, and the method returns long.MinValue instead. That makes "no leaf
		// watermark" the lowest value rather than the highest. Example: leaf watermarks 50 and 30
		// give 30; an empty leaf array gives long.MinValue.
		var w = long.MaxValue;
		foreach (var compId in leafComponentIds)
		{
			var d = _bus.GetDiagnostics(entityId, compId);
			if (d.LastWatermarkT < w)
				w = d.LastWatermarkT;
		}
		// The sentinel is mapped to long.MinValue, so a compound with no leaves never reports
		// itself as fully caught up.
		return w == long.MaxValue ? long.MinValue : w;
	}
}
