using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Templates;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Packet 03 in-memory <see cref="IConnectorRegistry"/> for Stage B. Reads are lock-free over
/// <see cref="ConcurrentDictionary{TKey,TValue}"/>; writes (Register/Unregister) take an explicit
/// lock because they are infrequent and we must keep the template-matcher set coherent with the
/// byBindingPath table.
/// </summary>
/// <remarks>
/// Architecture §4.5 + §4.8 lifecycle. Templates compile-time disambiguated at Register per
/// the packet 03 spec: an overlapping template insert that cannot be statically distinguished
/// raises <see cref="InvalidOperationException"/> at Register time rather than silently
/// shadowing. "Overlapping" is decided by <see cref="TemplateCompiler.Overlaps"/> — structural
/// overlap, not concrete-path overlap, so <c>[x:int]</c> vs <c>[x:string]</c> is recognised as
/// overlapping even though <c>/Ctrl/P100/temp</c> matches only one of them.
/// </remarks>
public sealed class ConnectorRegistry : IConnectorRegistry
{
    /// <summary>
    /// Path segments are split on this character; the alias rewrite keeps everything from the first
    /// delimiter onward, so an alias rename never touches later segments.
    /// </summary>
    private const char PathDelimiter = '/';

    private readonly ILogger<ConnectorRegistry> _log;
    private readonly IConnectorRegistryEvents _events;

    /// <summary>
    /// Keyed by connection id. An entry here is the proof of liveness: a route whose owner
    /// connection is missing from this table never resolves, even if stale path or matcher entries
    /// still name it.
    /// </summary>
    private readonly ConcurrentDictionary<string, RegisteredConnector> _byConnection = new();
    /// <summary>
    /// Exact binding path to owner. Exact hits are checked before any template, so a concrete path
    /// always beats a template that would also match it.
    /// </summary>
    private readonly ConcurrentDictionary<string, BindingPathOwner> _byBindingPath = new();
    /// <summary>
    /// Keyed by alias with ordinal comparison; only one owner per alias at a time, with the latest
    /// advertisement winning.
    /// </summary>
    private readonly ConcurrentDictionary<string, AliasOwner> _byAlias = new();
    /// <summary>
    /// At most one standing collision per alias; a newer clash for the same alias replaces the
    /// earlier record.
    /// </summary>
    private readonly ConcurrentDictionary<string, AliasCollision> _aliasCollisions = new();

    // Template matchers held as an immutable array swapped under _writeLock on Register/Unregister;
    // hot-path reads are lock-free via a volatile read of the array reference.
    private TemplateMatcher[] _templateMatchers = [];

    private readonly object _writeLock = new();

    public ConnectorRegistry(ILogger<ConnectorRegistry> log, IConnectorRegistryEvents events)
    {
        _log = log;
        _events = events;
    }

    public void Register(string connectionId, ConnectorAdvertisement advertisement)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionId);
        ArgumentNullException.ThrowIfNull(advertisement);

        // Every table mutation happens under this lock so the sweep, re-insert and matcher-array
        // swap of one registration are never interleaved with another writer. Readers do not take
        // it.
        lock (_writeLock)
        {
            // If this connection is re-registering, drop its previous binding-path / matcher
            // claims first so a smaller re-advertisement doesn't leave stale ownership behind.
            if (_byConnection.TryGetValue(connectionId, out var prior))
            {
                // Sweeps must run before the new claims are written; the reverse order would
                // delete paths this same advertisement just re-claimed.
                SweepBindingPaths(connectionId, prior);
                SweepTemplateMatchers(connectionId);
                // Re-register drops this connection's aliases exactly as it drops its binding
                // paths — same refresh-in-place discipline, and a stale alias must not survive a
                // shrinking re-advertisement.
                SweepAliases(connectionId);
            }

            // The connection entry is written before its paths and matchers, so a concurrent
            // reader that finds a new path always also finds its owning connection in
            // TryBuildRoute.
            var registered = new RegisteredConnector(connectionId, advertisement, DateTimeOffset.UtcNow);
            _byConnection[connectionId] = registered;

            foreach (var datasource in advertisement.Datasources)
            {
                foreach (var path in datasource.BindingPaths)
                {
                    var owner = new BindingPathOwner(connectionId, datasource.DatasourceId);
                    // Comparison is by value on the record struct, so the same connection
                    // re-advertising the same datasource for a path does not warn.
                    if (_byBindingPath.TryGetValue(path, out var existing) && existing != owner)
                    {
                        _log.LogWarning(
                            "Binding path '{BindingPath}' was advertised by connector connection '{ExistingConnectionId}' " +
                            "(datasource '{ExistingDatasourceId}') and is being overwritten by connection " +
                            "'{NewConnectionId}' (datasource '{NewDatasourceId}'). Last-writer-wins.",
                            path, existing.ConnectionId, existing.DatasourceId,
                            owner.ConnectionId, owner.DatasourceId);
                    }
                    _byBindingPath[path] = owner;
                }

                // Register the datasource's alias as a namespace that normalises onto the
                // surrogate (same prefix, first segment swapped), which gives a declared name and
                // an opaque id the same evidence key. See the alias discipline comment on
                // RegisterAlias.
                RegisterAlias(connectionId, advertisement, datasource);

                // A null template list is treated as empty rather than throwing.
                var templates = datasource.Templates ?? [];
                if (templates.Count > 0)
                {
                    // Compile each template first so a compile error aborts Register before we
                    // touch the matcher array. Only the structural overlap check makes
                    // Register-time overlap a refusal — concrete-path overlap between
                    // structurally distinct templates is the user's authoring responsibility, and
                    // resolution picks the first match deterministically.
                    var compiled = new System.Collections.Generic.List<TemplateMatcher>(templates.Count);
                    foreach (var template in templates)
                    {
                        var owner = new BindingPathOwner(connectionId, datasource.DatasourceId);
                        // Compile runs before the overlap check and before the array swap, so a
                        // bad template throws with the matcher array untouched. Paths and aliases
                        // already written earlier in this call, and the connection entry, are not
                        // rolled back by such a throw.
                        var newRegex = TemplateCompiler.Compile(template);

                        // Overlap is only checked among this datasource's own templates, not
                        // against other datasources' or other connections' matchers already in the
                        // array.
                        foreach (var candidate in compiled)
                        {
                            if (TemplateCompiler.Overlaps(candidate.OriginalTemplate, template))
                            {
                                throw new InvalidOperationException(
                                    $"Connector '{advertisement.ConnectorId}' advertises overlapping templates " +
                                    $"'{candidate.OriginalTemplate}' and '{template}'. Only the structural shape " +
                                    $"matters — '[x:int]' and '[x:string]' overlap because both can match the " +
                                    $"same concrete path. Rename one or merge them.");
                            }
                        }

                        compiled.Add(new TemplateMatcher(newRegex, owner, template));
                    }

                    // Atomic swap of the array under the write lock; readers see either the old or
                    // the new array via the volatile read in TryResolveExact.
                    if (compiled.Count > 0)
                    {
                        // A fresh array is built and swapped in rather than resized in place,
                        // which is what lets TryResolveExact iterate a snapshot without locking.
                        // New matchers go at the end, so earlier registrations win when several
                        // templates match one path.
                        var snapshot = new TemplateMatcher[_templateMatchers.Length + compiled.Count];
                        Array.Copy(_templateMatchers, snapshot, _templateMatchers.Length);
                        compiled.CopyTo(snapshot, _templateMatchers.Length);
                        _templateMatchers = snapshot;
                    }
                }
            }
        }

        // Raised outside the lock so a slow or re-entrant handler cannot hold up or deadlock other
        // writers; handlers may therefore observe later state than this call wrote.
        _events.OnAdvertised(connectionId, advertisement);
    }

    public void Unregister(string connectionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionId);

        ConnectorAdvertisement? prior = null;
        lock (_writeLock)
        {
            // An unknown connection is a no-op and raises no event, so calling Unregister twice
            // notifies subscribers only once.
            if (!_byConnection.TryRemove(connectionId, out var registered))
            {
                _log.LogDebug("Unregister called for unknown connector connection '{ConnectionId}'. No-op.", connectionId);
                return;
            }

            SweepBindingPaths(connectionId, registered);
            SweepTemplateMatchers(connectionId);
            SweepAliases(connectionId);
            prior = registered.Advertisement;
        }

        // Notification happens after the lock is released, for the same reason as in Register.
        if (prior is not null)
            _events.OnUnregistered(connectionId, prior);
    }

    public bool TryResolve(string bindingPath, out ConnectorRoute route)
        => TryResolve(bindingPath, out route, out _);

    public bool TryResolve(string bindingPath, out ConnectorRoute route, out string resolvedBindingPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(bindingPath);

        // On a direct hit the path is reported back unchanged; it only differs when an alias
        // rewrite was needed.
        resolvedBindingPath = bindingPath;

        if (TryResolveExact(bindingPath, out route))
            return true;

        // Not resolvable as written — but it may be an *alias*, not a surrogate. Rewrite the
        // leading segment onto any surrogate registered under that name and try each candidate
        // in advertisement order. Only consulted on a miss, so the hot path carries no extra cost.
        if (!TryNormalizeAlias(bindingPath, out var candidates))
        {
            route = null!;
            return false;
        }

        // Candidates are tried in surrogate order and the first one that resolves wins, so earlier
        // surrogates in the alias owner take precedence.
        foreach (var candidate in candidates)
        {
            if (TryResolveExact(candidate, out route))
            {
                resolvedBindingPath = candidate;
                return true;
            }
        }

        route = null!;
        return false;
    }

    private bool TryResolveExact(string bindingPath, out ConnectorRoute route)
    {
        // Exact entries shadow templates entirely; a path present in the table never reaches the
        // regex scan.
        if (_byBindingPath.TryGetValue(bindingPath, out var owner))
            return TryBuildRoute(owner, out route);

        // Snapshot reference under a volatile read — concurrent writes swap the array; readers
        // see either the old or the new array, never a half-updated one.
        var matchers = System.Threading.Volatile.Read(ref _templateMatchers);
        // The first matching template wins, so resolution order follows array order, i.e.
        // registration order.
        foreach (var matcher in matchers)
        {
            if (matcher.Pattern.IsMatch(bindingPath))
                return TryBuildRoute(matcher.Owner, out route);
        }

        route = null!;
        return false;
    }

    /// <summary>
    /// If <paramref name="bindingPath"/> is rooted at a registered alias, the rewritten paths to
    /// try, surrogate first. Rooted means the <em>first segment itself</em> carries the name — a
    /// drilled evidence path is <c>/Surrogate/alias/seg</c>, so its first segment is the surrogate
    /// and the alias is never misread as rooting it.
    /// </summary>
    private bool TryNormalizeAlias(string bindingPath, out System.Collections.Generic.IReadOnlyList<string> candidates)
    {
        candidates = System.Array.Empty<string>();
        if (_byAlias.IsEmpty)
            return false;

        var slash = bindingPath.IndexOf(PathDelimiter);
        // With no delimiter in the path, rest becomes empty and each candidate is just the
        // surrogate itself.
        var first = DatasourceSurrogates.FirstSegment(bindingPath);
        if (!_byAlias.TryGetValue(first, out var owner))
            return false;

        // Example: alias "Boiler" with surrogate "ds-7" turns "Boiler/temp" into "ds-7/temp"; the
        // slash is kept as part of rest.
        var rest = slash < 0 ? string.Empty : bindingPath[slash..];

        var rewritten = new System.Collections.Generic.List<string>(owner.Segments.Length);
        foreach (var surrogate in owner.Segments)
        {
            // A surrogate identical to the alias would rewrite the path onto itself; skip it.
            if (string.Equals(surrogate, first, System.StringComparison.Ordinal))
                continue;

            rewritten.Add(surrogate + rest);
        }

        candidates = rewritten;
        return rewritten.Count > 0;
    }

    public IReadOnlyCollection<RegisteredConnector> Snapshot()
        => [.. _byConnection.Values];

    private bool TryBuildRoute(BindingPathOwner owner, out ConnectorRoute route)
    {
        // A matcher or path entry can outlive its connection only briefly; failing here, rather
        // than routing to a dead connection, makes such leftovers resolve as misses.
        if (!_byConnection.TryGetValue(owner.ConnectionId, out var registered))
        {
            route = null!;
            return false;
        }

        // DatasourceId is the opaque immutable surrogate (architecture §4.2) and is stable across
        // connection IDs — the authoritative identity that survives renames, proxy binding, and
        // connection recycling.
        route = new ConnectorRoute(
            owner.ConnectionId,
            registered.Advertisement.ConnectorId,
            owner.DatasourceId,
            // ConnectorRoute.Parameters is read-only metadata at the route level; per-call parameters
            // ride on each WriteEventRequest, so the route carries an empty map.
            EmptyParameters);
        return true;
    }

    /// <summary>
    /// A single shared empty map is handed to every route; callers must not cast it back and mutate
    /// it.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> EmptyParameters =
        new Dictionary<string, string>(0);

    /// <summary>
    /// Publish a datasource's alias into the alias table, rewriting its leading surrogate segment
    /// onto that surrogate. This is what makes <see cref="ManifestTag.PathId"/> (which carries the
    /// alias) resolvable as evidence and writable as a series.
    /// </summary>
    /// <remarks>
    /// Why alias→surrogate and not a second copy of the evidence: every throughput artefact keys
    /// on the surrogate. Re-keying those artefacts by alias would orphan everything filed under
    /// the surrogate — and would file the same source twice the instant two drivers carried the
    /// same name under different templates. One artefact, two name spaces.
    ///
    /// Rewriting only the <em>leading</em> segment—not every segment mentioning the name—is
    /// load-bearing: an alias that also appears as a later segment of a path must leave that
    /// segment untouched.
    /// </remarks>
    private void RegisterAlias(string connectionId, ConnectorAdvertisement advertisement, DatasourceDescriptor datasource)
    {
        var alias = datasource.Alias;
        if (string.IsNullOrWhiteSpace(alias))
            return;

        // Materialised as a list because the same-connection branch below appends prior surrogates
        // to it.
        var candidates = DatasourceSurrogates.Of(datasource).ToList();
        if (candidates.Count == 0)
        {
            // Nothing to rewrite onto — a datasource that declared neither binding paths nor
            // templates. Skip rather than invent an alias that resolves to nothing.
            _log.LogDebug(
                "Connector '{ConnectorId}' datasource '{DatasourceId}' advertises alias '{Alias}' but no " +
                "binding paths or templates; nothing to resolve it to.",
                advertisement.ConnectorId, datasource.DatasourceId, alias);
            return;
        }

        // Alias collision across connections — two datasources that declared the same friendly
        // name. Same discipline as last-writer-wins for a contested binding path: the most
        // recent advertisement owns it. But an alias one connection formerly owned and a
        // different one now claims is *never an update* — series filed under that name are, from
        // that instant, resolved through data that comes from somewhere else. So we remember the
        // collision (AliasCollisions surfaces it) and log it at Warning.
        if (_byAlias.TryGetValue(alias, out var existing))
        {
            // The same connection re-claiming its own alias is a refresh, not a collision, and is
            // not recorded. After Register's sweep this branch only runs when two datasources of
            // one advertisement share an alias.
            if (string.Equals(existing.ConnectionId, connectionId, System.StringComparison.Ordinal))
            {
                // Same connection refreshing its own alias — fold the still-viable prior names
                // into the new list so a re-advertisement that renamed one datasource does not
                // strand routes that were bound under the old name until they re-resolve.
                foreach (var prior in existing.Segments)
                {
                    // Prior names are appended after the new ones, so fresh surrogates are still
                    // tried first during resolution.
                    if (!candidates.Contains(prior, StringComparer.Ordinal))
                        candidates.Add(prior);
                }
            }
            else
            {
                _aliasCollisions[alias] = new AliasCollision(
                    alias,
                    advertisement.ConnectorId,
                    connectionId,
                    datasource.DatasourceId,
                    existing.ConnectorId,
                    existing.ConnectionId,
                    existing.DatasourceId,
                    DateTimeOffset.UtcNow);
                _log.LogWarning(
                    "Connector alias collision: '{Alias}' is advertised by two different connectors. " +
                    "Connector '{ShadowedConnectorId}' (connection '{ShadowedConnectionId}', datasource " +
                    "'{ShadowedDatasourceId}') has been SHADOWED by connector '{HoldingConnectorId}' " +
                    "(connection '{HoldingConnectionId}', datasource '{HoldingDatasourceId}'). Last-writer-wins, " +
                    "so every binding path written against '{Alias}' now resolves to the latter. An alias is " +
                    "only unique within one connector host - give one of the two a distinct alias, or bind " +
                    "by surrogate id.",
                    alias, existing.ConnectorId, existing.ConnectionId, existing.DatasourceId,
                    advertisement.ConnectorId, connectionId, datasource.DatasourceId, alias);
            }
        }

        // Written in both branches, so a collision still hands the alias to the newest claimant.
        _byAlias[alias] = new AliasOwner(
            connectionId,
            candidates.ToArray(),
            advertisement.ConnectorId,
            datasource.DatasourceId);
    }

    /// <summary>
    /// Drop aliases owned by a connection that is re-advertising or leaving, and any collision
    /// diagnostics that name it. A collision names exactly two owners, so losing either closes
    /// it: the conflict ended with the departing connection. When the departing connection held
    /// the alias, the shadowed connection, if still registered, claims it again.
    /// </summary>
    private void SweepAliases(string connectionId)
    {
        // Removal uses the key-value overload, so an entry replaced concurrently by another owner
        // is left in place.
        foreach (var kv in _byAlias)
        {
            if (string.Equals(kv.Value.ConnectionId, connectionId, System.StringComparison.Ordinal))
                _byAlias.TryRemove(kv);
        }

        foreach (var kv in _aliasCollisions)
        {
            if (string.Equals(kv.Value.HoldingConnectionId, connectionId, System.StringComparison.Ordinal) ||
                string.Equals(kv.Value.ShadowedConnectionId, connectionId, System.StringComparison.Ordinal))
            {
                _aliasCollisions.TryRemove(kv);

                // The shadowed connection's datasources under this alias are published again, as
                // its own Register published them.
                if (string.Equals(kv.Value.HoldingConnectionId, connectionId, System.StringComparison.Ordinal) &&
                    _byConnection.TryGetValue(kv.Value.ShadowedConnectionId, out var shadowed))
                {
                    foreach (var datasource in shadowed.Advertisement.Datasources)
                    {
                        if (string.Equals(datasource.Alias, kv.Key, System.StringComparison.Ordinal))
                            RegisterAlias(shadowed.ConnectionId, shadowed.Advertisement, datasource);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The standing alias standoffs — advertised names more than one connection claimed. A
    /// non-empty set means a registered datasource's friendly identity is contested: every
    /// path resolved through it reaches the holder rather than the connector that first
    /// declared the name.
    /// </summary>
    public IReadOnlyCollection<AliasCollision> AliasCollisions()
        => [.. _aliasCollisions.Values];

    /// <summary>
    /// Only the paths named in this connection's previous advertisement are visited, so sweeping
    /// costs that advertisement's size, not the whole table.
    /// </summary>
    private void SweepBindingPaths(string connectionId, RegisteredConnector prior)
    {
        foreach (var datasource in prior.Advertisement.Datasources)
        {
            foreach (var path in datasource.BindingPaths)
            {
                // Only remove if the entry still belongs to this connection — a later writer may
                // have overwritten it (last-writer-wins on contention).
                if (_byBindingPath.TryGetValue(path, out var owner) && owner.ConnectionId == connectionId)
                    _byBindingPath.TryRemove(new KeyValuePair<string, BindingPathOwner>(path, owner));
            }
        }
    }

    private void SweepTemplateMatchers(string connectionId)
    {
        // Runs under the write lock, so reading the field directly is enough here; the swap to a
        // filtered copy keeps lock-free readers on a consistent snapshot.
        if (_templateMatchers.Length == 0)
            return;

        var kept = _templateMatchers.Where(m => m.Owner.ConnectionId != connectionId).ToArray();
        // The reference is replaced only when something was removed, so unaffected readers keep
        // the same array.
        if (kept.Length != _templateMatchers.Length)
            _templateMatchers = kept;
    }

    /// <summary>
    /// An advertised binding path's owner — the (connection, datasource) that the last advertisement
    /// named it under. Last-writer-wins under collisions.
    /// </summary>
    private readonly record struct BindingPathOwner(string ConnectionId, string DatasourceId);

    /// <summary>
    /// An alias's owner — the connection that advertised it, the surrogate segments it rewrites
    /// onto, and the connector / datasource that declared it.
    /// </summary>
    private readonly record struct AliasOwner(string ConnectionId, string[] Segments, string ConnectorId, string DatasourceId);

    /// <summary>
    /// A compiled template matcher. The compiled regex is the hot-path artefact; the originating
    /// template string carried here is the diagnostic trail. See
    /// <see cref="TemplateCompiler"/> for the compile grammar (lightweight <c>[segment:type]</c>
    /// syntax).
    /// </summary>
    private sealed record TemplateMatcher(
        System.Text.RegularExpressions.Regex Pattern,
        BindingPathOwner Owner,
        string OriginalTemplate);
}
