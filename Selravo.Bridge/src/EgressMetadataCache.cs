/*
 * Keeps, for each (branch, domain) world, the type declarations, instance labels, types and
 * values, property labels and enum member rosters that egress destination templates read, and
 * hands them out through IEgressMetadata views. Track works out a subscription's needs from its
 * templates and enum setting, then under _gate starts background work: a description loop per
 * type, a value loop per type or pinned instance, and one-shot lookups for instances and property
 * labels. Every loop of a world shares that world's lease and cancellation source, merges what it
 * receives into the world's concurrent dictionaries and raises Changed. Untrack counts references
 * down and, when a world's last subscription goes, removes the world and starts StopWorldAsync.
 * DisposeAsync stops the remaining worlds and waits for every teardown before it disposes the
 * fetch semaphore. Methods whose names end in Locked expect _gate to be held.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Api;

namespace Selravo.Bridge;

/// <summary>
/// Decides what metadata the destination templates of an egress need, and keeps that
/// metadata current while they are alive.
///
/// One entry exists for every (branch, domain) world. Its background loops and its
/// connection lease are released when the world's last tracked subscription ends.
/// </summary>
public sealed class EgressMetadataCache : IAsyncDisposable
{
    /// <summary>
    /// Caps the doubling backoff of ReadInstanceAsync and ReadPropertyLabelsAsync; the description
    /// and value stream loops always wait the fixed reconnect delay instead.
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(1);

    // Upper bound on lookups in flight across all worlds, so that one burst of newly
    // seen instances cannot turn into an unbounded burst of requests.
    private const int MaxConcurrentFetches = 4;

    private readonly IAtlasHubConnectionPool _pool;
    private readonly IAtlasLookupClient _lookup;
    /// <summary>
    /// The fixed pause between stream resubscriptions, and the first pause of the doubling lookup
    /// backoff.
    /// </summary>
    private readonly TimeSpan _reconnectDelay;
    private readonly ILogger<EgressMetadataCache> _log;
    /// <summary>
    /// Every retry delay goes through this provider, so a substitute clock controls all waits.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Taken only around each instance lookup in ReadInstanceAsync and released in a finally; it is
    /// disposed only after every world's teardown has finished.
    /// </summary>
    private readonly SemaphoreSlim _fetchSlots = new(MaxConcurrentFetches, MaxConcurrentFetches);
    /// <summary>
    /// Serializes reference counting, world removal, loop starts and the _stopping list; every
    /// method ending in Locked assumes it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by WorldKey, for example branch "a" and domain "b" give "a|b".
    /// </summary>
    private readonly ConcurrentDictionary<string, WorldMetadata> _worlds = new(StringComparer.Ordinal);
    /// <summary>
    /// Teardown tasks from Untrack and DisposeAsync; read and written only under _gate.
    /// </summary>
    private readonly List<Task> _stopping = new();
    /// <summary>
    /// Set once under _gate; afterwards Track ignores every call.
    /// </summary>
    private bool _disposed;

    public EgressMetadataCache(
        IAtlasHubConnectionPool pool,
        IAtlasLookupClient lookup,
        IOptions<BridgeOptions> options,
        ILogger<EgressMetadataCache> log,
        TimeProvider? time = null)
    {
        _pool = pool;
        _lookup = lookup;
        _reconnectDelay = options.Value.ReconnectDelay;
        _log = log;
        // Falls back to the system clock when no provider is passed.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Fires after metadata a (branch, domain) world's templates can read has changed.
    /// May be announced again with no change.
    /// </summary>
    public event Action<string, string>? Changed;

    /// <summary>
    /// Unions the needs of every destination template, so a subscription with no templates and
    /// key-rendered enum values ends up with None.
    /// </summary>
    private static EgressMetadataNeeds NeedsOf(EgressSubscription sub)
    {
        EgressMetadataNeeds needs = EgressMetadataNeeds.None;
        foreach (string template in sub.DestinationTemplates)
        {
            needs |= EgressDestinationTemplate.MetadataNeeds(template);
        }

        // Rosters are needed whenever enum values are rendered as something other than their key,
        // except for type-description subscriptions, which watch the declaration itself.
        if (sub.EnumValues != EgressEnumValues.Key && sub.Mode != SubscriptionMode.TypeDescription)
        {
            needs |= EgressMetadataNeeds.EnumRosters;
        }

        return needs;
    }

    /// <summary>
    /// A handler exception is logged at debug level and swallowed, so it cannot end a background
    /// loop or the caller's Track; as with any multicast delegate, handlers after the throwing one
    /// are not invoked for that call.
    /// </summary>
    private void RaiseChanged(WorldMetadata world)
    {
        try
        {
            Changed?.Invoke(world.Branch, world.Domain);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "A metadata change handler failed ({Branch}/{Domain}).", world.Branch, world.Domain);
        }
    }

    /// <summary>
    /// The metadata handle for a (branch, domain), so the caller can label an update
    /// and evaluate templates against the same snapshot. It describes what this cache
    /// has learned so far; it does not keep the world alive.
    /// </summary>
    public IEgressMetadata View(string branch, string domain)
    {
        // GetOrAdd creates an empty world when none exists; such a world has no subscriptions and
        // no loops, so its lookups return Unavailable until Track fills it.
        lock (_gate)
        {
            return WorldFor(branch, domain);
        }
    }

    /// <summary>
    /// Registers a subscription's metadata needs and starts what they require.
    /// Tracking the same subscription again only counts it.
    /// </summary>
    public void Track(string branch, string domain, EgressSubscription sub)
    {
        // Needs are worked out before taking the gate because they depend only on the
        // subscription.
        EgressMetadataNeeds needs = NeedsOf(sub);
        bool needsMetadata = needs != EgressMetadataNeeds.None;
        // InstanceProperties is the one need that asks for a value stream.
        bool needsValues = needs.HasFlag(EgressMetadataNeeds.InstanceProperties);

        WorldMetadata world;
        lock (_gate)
        {
            // After disposal nothing is registered, so a later Untrack for this subscription finds
            // nothing.
            if (_disposed)
            {
                return;
            }

            world = WorldFor(branch, domain);
            // Keyed by sub.Key, so the needs stored by the first Track are kept; a later Track
            // with the same key only raises the count.
            TrackedSub tracked = world.Subs.GetOrAdd(sub.Key, _ => new TrackedSub(sub, needs));
            // Only the first reference starts anything; a subscription without needs is still
            // counted, which keeps the world in _worlds until it is untracked.
            if (Interlocked.Increment(ref tracked.Refs) > 1 || !needsMetadata)
            {
                return;
            }

            // Modes not listed here start no loop; only the property-label step below can still
            // apply to them.
            switch (sub.Mode)
            {
                case SubscriptionMode.TypeDescription:
                    // The subscription watches the declaration itself, so the shape is
                    // all it needs.
                    if (!string.IsNullOrWhiteSpace(sub.TypeUri))
                    {
                        EnsureTypeLocked(world, sub.TypeUri, withValues: false);
                    }
                    break;
                case SubscriptionMode.Type:
                case SubscriptionMode.TypeProperty:
                    // The shape comes from the declaration; values are followed only when
                    // a template reads them.
                    if (!string.IsNullOrWhiteSpace(sub.TypeUri))
                    {
                        EnsureTypeLocked(world, sub.TypeUri, needsValues);
                    }
                    break;
                case SubscriptionMode.InstanceProperty:
                case SubscriptionMode.Instance:
                    // The instance's type is learned by a lookup; its values are followed
                    // only when a template reads them.
                    if (!string.IsNullOrWhiteSpace(sub.InstanceUri))
                    {
                        // The pinned instance gets the one-shot lookup that learns its label and
                        // type.
                        EnsureInstanceLocked(world, sub.InstanceUri!);
                        if (needsValues)
                        {
                            // Until that lookup has resolved the type this returns without
                            // starting anything; OnInstanceRead calls it again once the type is
                            // known.
                            EnsurePinnedValuesLocked(world, sub.InstanceUri!);
                        }
                    }
                    break;
            }

            if (needs.HasFlag(EgressMetadataNeeds.PropertyLabel))
            {
                // Property labels are read once per world, whatever subscription first asks for
                // them.
                EnsurePropertyLabelsLocked(world);
            }
        }

        // A declaration already known checks the new subscription at once and starts
        // the rosters it needs.
        // A pinned subscription uses the type its instance already resolved to.
        string? declaredType = sub.Mode is SubscriptionMode.InstanceProperty or SubscriptionMode.Instance
            ? (sub.InstanceUri is not null && world.Instances.TryGetValue(sub.InstanceUri, out InstanceMetadata? pinned) ? pinned.TypeUri : null)
            : sub.TypeUri;
        // When the declaration has not arrived yet, OnDescription or OnInstanceRead validates
        // later; validation runs outside the gate because it only logs and uses the world's own
        // warning lock.
        if (declaredType != null && world.Declarations.TryGetValue(declaredType, out EgressTypeDeclaration? declaration))
        {
            ValidateSubscription(world, sub, declaration);
            // Roster loops start under the gate like every other loop start.
            lock (_gate)
            {
                EnsureEnumLoopsLocked(world, declaredType, declaration);
            }
        }
    }

    /// <summary>
    /// Drops one subscription's need. The world's connections close when its last one goes.
    /// </summary>
    public void Untrack(string branch, string domain, EgressSubscription sub)
    {
        // Counting and removal happen under the gate so that a concurrent Track cannot register on
        // a world that is being removed.
        lock (_gate)
        {
            if (!_worlds.TryGetValue(WorldKey(branch, domain), out WorldMetadata? world))
            {
                return;
            }

            if (!world.Subs.TryGetValue(sub.Key, out TrackedSub? tracked))
            {
                return;
            }

            // Only the call that brings the count to zero goes on to remove the subscription.
            if (Interlocked.Decrement(ref tracked.Refs) > 0)
            {
                return;
            }

            world.Subs.TryRemove(sub.Key, out _);
            // Other subscriptions still keep the world, its loops and its lease alive.
            if (!world.Subs.IsEmpty)
            {
                return;
            }

            // Removed before teardown starts, so a Track for the same pair right after this
            // creates a fresh world with its own token and lease while the old one winds down.
            _worlds.TryRemove(WorldKey(branch, domain), out _);

            // Keep the teardown's handle so that disposal can wait for it.
            _stopping.RemoveAll(t => t.IsCompleted);
            _stopping.Add(StopWorldAsync(world));
        }
    }

    /// <summary>
    /// Pulls metadata for the instances of a batch that are not in the
    /// cache yet. Requesting is idempotent per instance, so this is safe to call
    /// on every delivered batch; only the first batch that names an instance
    /// causes anything to go out.
    /// </summary>
    public void NoteInstances(string branch, string domain, EgressBatch batch)
    {
        // Only Type and TypeProperty batches carry rows of many instances; a pinned subscription
        // already got its instance lookup in Track.
        if (batch.Subscription.Mode != SubscriptionMode.Type
            && batch.Subscription.Mode != SubscriptionMode.TypeProperty)
        {
            return;
        }

        // Lock-free reads of the concurrent dictionaries; a batch for an unknown world or an
        // untracked subscription does nothing.
        if (!_worlds.TryGetValue(WorldKey(branch, domain), out WorldMetadata? world)
            || !world.Subs.TryGetValue(batch.Subscription.Key, out TrackedSub? tracked)
            || !tracked.NeedsInstances)
        {
            return;
        }

        foreach (EgressRow row in batch.Rows.Rows)
        {
            string? instanceUri = row.InstanceUri;
            // This check skips the gate for instances already requested; EnsureInstanceLocked
            // checks again with its atomic flag, so racing batches still start a single lookup.
            if (instanceUri is null
                || (world.Instances.TryGetValue(instanceUri, out InstanceMetadata? known) && known.Requested))
            {
                continue;
            }

            // The gate is taken per new instance, and only for instances not yet requested.
            lock (_gate)
            {
                EnsureInstanceLocked(world, instanceUri);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] stopping;
        lock (_gate)
        {
            // A second call returns at once without waiting for the first call's teardowns.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The worlds are snapshotted and cleared under the gate, so a later Untrack finds
            // nothing and starts no further teardown.
            WorldMetadata[] worlds = _worlds.Values.ToArray();
            _worlds.Clear();
            foreach (WorldMetadata world in worlds)
            {
                _stopping.Add(StopWorldAsync(world));
            }

            // Includes the teardowns that earlier Untrack calls started.
            stopping = _stopping.ToArray();
        }

        // Awaited outside the gate because a lock cannot span an await.
        await Task.WhenAll(stopping).ConfigureAwait(false);

        // Disposed last, once every loop has ended, so no ReadInstanceAsync is left waiting on or
        // releasing the semaphore.
        _fetchSlots.Dispose();
    }

    private static string WorldKey(string branch, string domain) => branch + "|" + domain;

    /// <summary>
    /// Only called under _gate, so the factory's new world cannot race with Untrack removing an
    /// entry.
    /// </summary>
    private WorldMetadata WorldFor(string branch, string domain) =>
        _worlds.GetOrAdd(WorldKey(branch, domain), _ => new WorldMetadata(branch, domain));

    /// <summary>
    /// Order matters: cancel so the loops exit, wait for them, release the lease only once nothing
    /// reads through it, then clear the data; views still held by callers see empty dictionaries
    /// and report Unavailable.
    /// </summary>
    private async Task StopWorldAsync(WorldMetadata world)
    {
        world.Cts.Cancel();
        try
        {
            // Waits on a snapshot of the tasks running at this point; failures are logged, not
            // thrown, so the lease is still released.
            await Task.WhenAll(world.Background.Keys.ToArray()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "A metadata loop ended with an error while {Branch}/{Domain} was being released.",
                world.Branch, world.Domain);
        }

        try
        {
            if (world.Lease is { } lease)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Releasing the metadata lease for {Branch}/{Domain} failed.", world.Branch, world.Domain);
        }

        // Clears the fetched data only; the subscription and loop sets stay as they are on the
        // discarded world.
        world.Clear();
        world.Cts.Dispose();
    }

    /// <summary>
    /// Runs work on the thread pool, tracked so a world's teardown can wait for it.
    /// The work logs its own failures.
    /// </summary>
    private void RunInBackground(WorldMetadata world, Func<Task> work)
    {
        // The task is added to Background before the removing continuation is attached, so even a
        // task that finishes at once is removed and not left behind.
        Task started = Task.Run(work);
        world.Background[started] = 0;
        // Runs on the default scheduler whatever the outcome, keeping Background to the tasks
        // still running.
        _ = started.ContinueWith(
            t => world.Background.TryRemove(t, out _),
            TaskScheduler.Default);
    }

    // --- subscription management -----------------------------------------------

    /// <summary>
    /// The world's one lease, borrowed from the pool on first need and shared by
    /// every loop of the world.
    /// </summary>
    private IAtlasHubConnectionLease LeaseLocked(WorldMetadata world) =>
        world.Lease ??= _pool.Borrow(world.Branch, world.Domain);

    private void EnsureTypeLocked(WorldMetadata world, string typeUri, bool withValues)
    {
        // A world being torn down starts nothing new.
        if (world.Cts.IsCancellationRequested)
        {
            return;
        }

        // One description loop per type per world; the marker stays until teardown, so a type is
        // never watched twice.
        if (world.TypeLoops.TryAdd(typeUri, 0))
        {
            IAtlasHubConnectionLease lease = LeaseLocked(world);
            RunInBackground(world, () => RunTypeLoopAsync(world, lease, typeUri, world.Cts.Token));
        }

        // Value loop keys carry a "type|" or "instance|" prefix so a type loop and a pinned
        // instance loop with the same URI text cannot collide.
        if (withValues && world.ValueLoops.TryAdd("type|" + typeUri, 0))
        {
            IAtlasHubConnectionLease lease = LeaseLocked(world);

            // Rows are decoded as the instances of the type they were watched under.
            EgressSubscription decodeAs = new(world.Branch, world.Domain, SubscriptionMode.Type, typeUri, null, null, false, false);
            RunInBackground(world, () => RunValueLoopAsync(world, lease, decodeAs, null, $"the instances of type {typeUri}",
                (client, ct) => client.SubscribeToInstanceOfTypeAsync(typeUri, emitFullRow: true, includeWatermarks: false, ct), world.Cts.Token));
        }
    }

    /// <summary>
    /// Each pass waits for the lease to connect, then applies every description through
    /// OnDescription; when the stream ends or fails it waits the reconnect delay and subscribes
    /// again until the world's token is cancelled.
    /// </summary>
    private async Task RunTypeLoopAsync(WorldMetadata world, IAtlasHubConnectionLease lease, string typeUri, CancellationToken ct)
    {
        // The first failure after a received description logs a warning and repeats log at debug
        // level; any description resets it.
        bool warned = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await lease.WaitConnectedAsync(ct).ConfigureAwait(false);
                await foreach (TypeDescriptionDto description in lease.Client.SubscribeToTypeDescriptionAsync(typeUri, ct).WithCancellation(ct).ConfigureAwait(false))
                {
                    warned = false;
                    OnDescription(world, typeUri, description);
                }

                _log.LogDebug("The type description stream for {TypeUri} ({Branch}/{Domain}) ended; subscribing again.", typeUri, world.Branch, world.Domain);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Log(warned ? LogLevel.Debug : LogLevel.Warning, ex,
                    "Could not read the declared shape of type {TypeUri} ({Branch}/{Domain}); trying again in {Delay}. Destinations that use its properties are not published until it arrives.",
                    typeUri, world.Branch, world.Domain, _reconnectDelay);
                warned = true;
            }

            try
            {
                // The pause also follows a stream that ended normally, so resubscribing never
                // spins.
                await Task.Delay(_reconnectDelay, _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void OnDescription(WorldMetadata world, string typeUri, TypeDescriptionDto description)
    {
        // A type registered in EnumTypes takes the roster path even when its description does not
        // say Enum, for example on deletion.
        if (description.Kind == TypeKind.Enum || world.EnumTypes.ContainsKey(typeUri))
        {
            if (description.Deleted || description.EnumType is null)
            {
                // With no roster, EnumMember reports Unavailable rather than NotDeclared.
                world.Rosters.TryRemove(typeUri, out _);
            }
            else
            {
                // The whole roster is replaced, so members missing from the new description stop
                // resolving.
                world.Rosters[typeUri] = EnumRoster.From(description.EnumType);
            }

            RaiseChanged(world);
            return;
        }

        // The previous declaration is kept to compare shapes and detect binding flips.
        world.Declarations.TryGetValue(typeUri, out EgressTypeDeclaration? before);

        if (description.Deleted)
        {
            // Without a declaration, InstanceProperty and TypeLabel report Unavailable for this
            // type.
            world.Declarations.TryRemove(typeUri, out _);

            // A recreated type may have its warnings said again.
            world.ForgetWarnings(typeUri);
            RaiseChanged(world);
            return;
        }

        EgressTypeDeclaration after = EgressTypeDeclaration.From(description);
        // Readers switch to the new declaration as one object; no merge with the old one.
        world.Declarations[typeUri] = after;

        // Every enum-typed leaf the shape now has needs its roster.
        lock (_gate)
        {
            // A new shape can name enum types no roster loop watches yet.
            EnsureEnumLoopsLocked(world, typeUri, after);
        }

        // Raised before validation, so listeners re-evaluate even when the shape did not change.
        RaiseChanged(world);

        // A changed shape can repoint bindings, so the subscriptions on the type are
        // checked again.
        if (before is not null && SameShape(before, after))
        {
            return;
        }

        // Forgetting first lets the new shape log its warnings again even when the lines read as
        // before.
        world.ForgetWarnings(typeUri);
        foreach (EgressSubscription sub in SubscriptionsOnType(world, typeUri))
        {
            ValidateSubscription(world, sub, after);
            if (before is not null)
            {
                // A flip needs an earlier shape to compare against, so a first declaration never
                // warns here.
                WarnIfBindingFlipped(sub, before, after);
            }
        }
    }

    /// <summary>
    /// Starts a roster loop for every enumeration type the declaration's enum-typed
    /// leaves name. Called with the gate.
    /// </summary>
    private void EnsureEnumLoopsLocked(WorldMetadata world, string typeUri, EgressTypeDeclaration declaration)
    {
        // A world being torn down starts no roster loops.
        if (world.Cts.IsCancellationRequested)
        {
            return;
        }

        // Only when a subscription on the type needs enumeration members.
        if (!SubscriptionsOnType(world, typeUri).Any(s => NeedsOf(s).HasFlag(EgressMetadataNeeds.EnumRosters)))
        {
            return;
        }

        // Leaves that name the same enum type start a single loop; leaves with no enum type are
        // skipped.
        foreach (string enumTypeUri in declaration.LeavesByPath.Values.Select(l => l.EnumTypeUri).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.Ordinal))
        {
            // Marked first, so that when the enum type's description arrives OnDescription stores
            // it as a roster and not as a declaration.
            world.EnumTypes.TryAdd(enumTypeUri, 0);
            // TypeLoops deduplicates, so an enum type already watched gets no second loop.
            EnsureTypeLocked(world, enumTypeUri, withValues: false);
        }
    }

    /// <summary>
    /// Same root names and same leaf paths.
    /// </summary>
    private static bool SameShape(EgressTypeDeclaration a, EgressTypeDeclaration b) =>
        a.RootNames.SetEquals(b.RootNames) && a.LeavesByPath.Keys.ToHashSet().SetEquals(b.LeavesByPath.Keys);

    /// <summary>
    /// Every live subscription a declaration's metadata is actually needed for.
    /// </summary>
    private static IEnumerable<EgressSubscription> SubscriptionsOnType(WorldMetadata world, string typeUri)
    {
        // Walks the live dictionary lazily, so subscriptions added or removed during enumeration
        // may or may not be seen.
        foreach (TrackedSub tracked in world.Subs.Values)
        {
            if (!tracked.NeedsMetadata)
            {
                continue;
            }

            EgressSubscription sub = tracked.Sub;
            // A pinned subscription matches only once its instance's type has been resolved; any
            // other subscription matches by its TypeUri, compared ordinally.
            bool matches = sub.Mode is SubscriptionMode.InstanceProperty or SubscriptionMode.Instance
                ? sub.InstanceUri is not null
                    && world.Instances.TryGetValue(sub.InstanceUri, out InstanceMetadata? instance)
                    && string.Equals(instance.TypeUri, typeUri, StringComparison.Ordinal)
                : string.Equals(sub.TypeUri, typeUri, StringComparison.Ordinal);
            if (matches)
            {
                yield return sub;
            }
        }
    }

    private void ValidateSubscription(WorldMetadata world, EgressSubscription sub, EgressTypeDeclaration declaration)
    {
        // The subscription's description prefixes every complaint line.
        string? describedSubscription = EgressSubscriptionValidation.Describe(sub.Mode, sub.TypeUri, sub.InstanceUri, sub.PropertyUri, sub.Name);
        foreach (string template in sub.DestinationTemplates)
        {
            foreach (string complaint in EgressDestinationTemplate.ValidateAgainstType(template, declaration))
            {
                string line = describedSubscription + ": " + complaint;
                // Deduplicated per type, so a line is logged once until ForgetWarnings clears the
                // type after a deletion or shape change.
                if (world.RememberWarning(declaration.TypeUri, line))
                {
                    _log.LogWarning("{Message}", line);
                }
            }
        }
    }

    /// <summary>
    /// A destination that uses bare instance.{leaf} changes meaning when its
    /// type starts or stops declaring a property of that name: a property the type
    /// declares binds instead of the instance attribute. Flagged once per flip, with
    /// the fully-qualified spelling as the way to always mean the attribute.
    /// </summary>
    private void WarnIfBindingFlipped(EgressSubscription sub, EgressTypeDeclaration before, EgressTypeDeclaration after)
    {
        // Only subscriptions whose templates read the instance declaration can see a bare token
        // change meaning.
        if (!NeedsOf(sub).HasFlag(EgressMetadataNeeds.InstanceDeclaration))
        {
            return;
        }

        string described = EgressSubscriptionValidation.Describe(sub.Mode, sub.TypeUri, sub.InstanceUri, sub.PropertyUri, sub.Name);
        foreach (string builtin in BuiltinLeaves)
        {
            // Root names are compared case-insensitively with the built-in names; for example
            // roots {"Name"} before and {} after give true and false, so the warning says bare
            // [instance.name] now binds to the instance's own name.
            bool declaredBefore = before.RootNames.Any(r => r.Equals(builtin, StringComparison.OrdinalIgnoreCase));
            bool declaredAfter = after.RootNames.Any(r => r.Equals(builtin, StringComparison.OrdinalIgnoreCase));
            if (declaredBefore == declaredAfter)
            {
                continue;
            }

            // Falls back to the type URI when the declaration has no label.
            string typeLabel = string.IsNullOrEmpty(after.Label) ? after.TypeUri : after.Label;
            // Not passed through RememberWarning, so every shape change that flips a name warns
            // again.
            _log.LogWarning(
                "{Message}",
                described + $": type '{typeLabel}' {(declaredAfter ? "now declares" : "no longer declares")} a property named '{builtin}', " +
                $"so bare [instance.{builtin}] tokens now bind to {(declaredAfter ? "that property" : "the instance's own " + builtin)}; " +
                $"write [instance.@{builtin}] to always mean the instance's own {builtin}.");
        }
    }

    /// <summary>
    /// The instance attributes whose bare instance.{leaf} tokens bind to a declared
    /// property of the same name when the type has one.
    /// </summary>
    private static readonly string[] BuiltinLeaves = ["uri", "name", "label"];

    private void EnsurePinnedValuesLocked(WorldMetadata world, string instanceUri)
    {
        // A world being torn down starts no value loops.
        if (world.Cts.IsCancellationRequested)
        {
            return;
        }

        // Only once the instance's type is known; a values loop on that type already
        // carries the instance's values.
        if (!world.Instances.TryGetValue(instanceUri, out InstanceMetadata? known)
            || known.TypeUri is not { } declaredType)
        {
            return;
        }

        // A value loop on the whole type already delivers this instance's rows.
        if (world.ValueLoops.ContainsKey("type|" + declaredType))
        {
            return;
        }

        // One pinned value loop per instance per world.
        if (!world.ValueLoops.TryAdd("instance|" + instanceUri, 0))
        {
            return;
        }

        IAtlasHubConnectionLease pinnedLease = LeaseLocked(world);

        // Rows of this stream are decoded as an Instance subscription on this instance.
        EgressSubscription decodeAs = new(world.Branch, world.Domain, SubscriptionMode.Instance, null, instanceUri, null, false, false);
        RunInBackground(world, () => RunValueLoopAsync(world, pinnedLease, decodeAs, instanceUri, "instance " + instanceUri,
            (client, ct) => client.SubscribeToInstanceAsync(instanceUri, emitFullRow: true, includeWatermarks: false, ct), world.Cts.Token));
    }

    /// <summary>
    /// Whether a tracked subscription pinned to the instance reads its property values.
    /// </summary>
    private static bool PinnedSubscriptionReadsValues(WorldMetadata world, string instanceUri) =>
        world.Subs.Values.Any(tracked =>
            tracked.Sub.Mode is SubscriptionMode.InstanceProperty or SubscriptionMode.Instance
            && tracked.Sub.InstanceUri == instanceUri
            && tracked.Needs.HasFlag(EgressMetadataNeeds.InstanceProperties));

    /// <summary>
    /// Same retry structure as RunTypeLoopAsync; open is called again on every pass to get a fresh
    /// stream from the lease's client.
    /// </summary>
    private async Task RunValueLoopAsync(
        WorldMetadata world,
        IAtlasHubConnectionLease lease,
        EgressSubscription decodeAs,
        string? pinnedInstanceUri,
        string what,
        Func<IAtlasClient, CancellationToken, IAsyncEnumerable<ValueRowSetDto>> open,
        CancellationToken ct)
    {
        bool warned = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await lease.WaitConnectedAsync(ct).ConfigureAwait(false);
                await foreach (ValueRowSetDto dto in open(lease.Client, ct).WithCancellation(ct).ConfigureAwait(false))
                {
                    warned = false;
                    // pinnedInstanceUri supplies the instance for rows that carry none.
                    MergeValues(world, decodeAs, pinnedInstanceUri, dto);
                }

                _log.LogDebug("The value stream for {What} ({Branch}/{Domain}) ended; subscribing again.", what, world.Branch, world.Domain);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Log(warned ? LogLevel.Debug : LogLevel.Warning, ex,
                    "Could not follow the property values of {What} ({Branch}/{Domain}); trying again in {Delay}. Destinations that use them are not published until they arrive.",
                    what, world.Branch, world.Domain, _reconnectDelay);
                warned = true;
            }

            try
            {
                await Task.Delay(_reconnectDelay, _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A rowset that cannot be decoded is skipped on its own; the stream keeps running.
    /// </summary>
    private void MergeValues(WorldMetadata world, EgressSubscription decodeAs, string? pinnedInstanceUri, ValueRowSetDto dto)
    {
        EgressRowSet decoded;
        try
        {
            decoded = EgressRowSetDecoder.Decode(dto, decodeAs);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Skipped a value rowset that could not be decoded ({Branch}/{Domain}).", world.Branch, world.Domain);
            return;
        }

        bool changed = false;
        foreach (EgressRow row in decoded.Rows)
        {
            // A row's own instance wins; rows with neither theirs nor a pinned one are dropped.
            string? instanceUri = row.InstanceUri ?? pinnedInstanceUri;
            if (string.IsNullOrEmpty(instanceUri))
            {
                continue;
            }

            // Values can create an instance entry before any lookup; its RequestedFlag is still 0,
            // so NoteInstances will still request its label and type.
            InstanceMetadata instance = world.Instances.GetOrAdd(instanceUri, _ => new InstanceMetadata());
            // Only present cells are merged; a null cell is stored as null, which InstanceProperty
            // reports as Unavailable, and Render turns other values into invariant text.
            instance.Merge(from cell in row.Cells where cell.IsPresent select new KeyValuePair<string, string?>(cell.PropertyUri, cell.IsNull ? null : Render(cell.Value)));
            // Any merged row counts as a change, even one repeating values already held, so
            // Changed can fire without a real change.
            changed = true;
        }

        if (changed)
        {
            RaiseChanged(world);
        }
    }

    /// <summary>
    /// The invariant-culture text a template compares against, with dates in round-trip form.
    /// </summary>
    private static string? Render(object? value) => value switch
    {
        null => null,
        string text => text,
        bool flag => flag ? "true" : "false",
        DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => null
    };

    /// <summary>
    /// Starts the one-shot metadata lookup for an instance, off the caller's thread.
    /// Called with the gate.
    /// </summary>
    private void EnsureInstanceLocked(WorldMetadata world, string instanceUri)
    {
        // A world being torn down starts no lookups.
        if (world.Cts.IsCancellationRequested)
        {
            return;
        }

        InstanceMetadata instance = world.Instances.GetOrAdd(instanceUri, _ => new InstanceMetadata());

        // The atomic flip keeps two callers from starting two lookups.
        if (Interlocked.Exchange(ref instance.RequestedFlag, 1) == 1)
        {
            return;
        }

        // Runs the lookup on the thread pool so the caller holding the gate does not wait on the
        // network.
        RunInBackground(world, () => ReadInstanceAsync(world, instanceUri, instance, world!.Cts.Token));
    }

    private void EnsurePropertyLabelsLocked(WorldMetadata world)
    {
        // A single successful read fills the labels; nothing reads them again during the world's
        // lifetime.
        if (world.Cts.IsCancellationRequested || world.WantsPropertyLabels)
        {
            return;
        }

        world.WantsPropertyLabels = true;
        RunInBackground(world, () => ReadPropertyLabelsAsync(world, world.Cts.Token));
    }

    private async Task ReadInstanceAsync(WorldMetadata world, string instanceUri, InstanceMetadata instance, CancellationToken ct)
    {
        TimeSpan delay = _reconnectDelay;
        bool warned = false;
        while (!ct.IsCancellationRequested)
        {
            Exception? failure = null;
            string? reason;
            try
            {
                // The slot limits lookups across all worlds to four, and the finally releases it
                // on success, miss or failure.
                await _fetchSlots.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    AtlasLookupInstance? found = await _lookup.GetInstanceByIdAsync(world.Branch, world.Domain, instanceUri, ct).ConfigureAwait(false);
                    // A missing instance counts as a failure and is retried with the same backoff.
                    if (found is not null)
                    {
                        OnInstanceRead(world, instanceUri, instance, found);
                        return;
                    }

                    reason = "Atlas has no instance by that name in this world.";
                }
                finally
                {
                    _fetchSlots.Release();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                failure = ex;
            }

            // failure is null when the instance was simply not found, so that case logs without an
            // exception.
            _log.Log(warned ? LogLevel.Debug : LogLevel.Warning, failure,
                "Could not read the label and type of instance '{Instance}' ({Branch}/{Domain}): {Reason} Destinations that use its properties are not published for it until the read succeeds.",
                instanceUri, world.Branch, world.Domain, reason);
            warned = true;

            try
            {
                await Task.Delay(delay, _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Doubles up to the cap; with a reconnect delay of 5 seconds the waits are 5, 10, 20,
            // 40, 60, 60 seconds and so on.
            delay = delay + delay > MaxRetryDelay ? MaxRetryDelay : delay + delay;
            failure = null;
        }
    }

    private void OnInstanceRead(WorldMetadata world, string instanceUri, InstanceMetadata instance, AtlasLookupInstance found)
    {
        // Label and type are stored before the loops below start, because EnsurePinnedValuesLocked
        // reads TypeUri to decide.
        instance.Label = found.Label;
        // A blank type is stored as null, so this instance's InstanceProperty reports Unavailable.
        string? typeUri = string.IsNullOrWhiteSpace(found.TypeUri) ? null : found.TypeUri;
        instance.TypeUri = typeUri;

        // Once the type is known its declaration is followed, and a pinned subscription
        // that reads values gets a values loop of its own.
        if (typeUri is null)
        {
            // Without a type there is no declaration to follow, only the label to announce.
            RaiseChanged(world);
            return;
        }

        lock (_gate)
        {
            // Only the description is followed here; values come through a pinned loop or a type
            // loop that another subscription asked for.
            EnsureTypeLocked(world, typeUri, withValues: false);
            if (PinnedSubscriptionReadsValues(world, instanceUri))
            {
                EnsurePinnedValuesLocked(world, instanceUri);
            }
        }

        // The declaration may already be known from another subscription's loop; otherwise
        // OnDescription validates when it arrives, since SubscriptionsOnType now matches pinned
        // subscriptions through this type.
        if (world.Declarations.TryGetValue(typeUri, out EgressTypeDeclaration? declaration))
        {
            foreach (EgressSubscription sub in SubscriptionsOnType(world, typeUri))
            {
                ValidateSubscription(world, sub, declaration);
            }

            lock (_gate)
            {
                EnsureEnumLoopsLocked(world, typeUri, declaration);
            }
        }

        RaiseChanged(world);
    }

    private async Task ReadPropertyLabelsAsync(WorldMetadata world, CancellationToken ct)
    {
        TimeSpan delay = _reconnectDelay;
        bool warned = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Lists every property of the world in one call; the read has no fetch-slot limit.
                IReadOnlyList<AtlasLookupProperty> properties = await _lookup.ListAllPropertiesAsync(world.Branch, world.Domain, ct).ConfigureAwait(false);
                foreach (AtlasLookupProperty property in properties)
                {
                    // Labels are written one by one and entries absent from the list are kept.
                    world.PropertyLabels[property.Uri] = property.Label;
                }

                RaiseChanged(world);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Log(warned ? LogLevel.Debug : LogLevel.Warning, ex,
                    "Could not read the property labels ({Branch}/{Domain}): {Reason} Destinations that use [property.label] are not published until the read succeeds.",
                    world.Branch, world.Domain, ex.Message);
                warned = true;

                // Waits only after a failure; success returns at once.
                try
                {
                    await Task.Delay(delay, _time, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Same doubling up to MaxRetryDelay as ReadInstanceAsync.
                delay = delay + delay > MaxRetryDelay ? MaxRetryDelay : delay + delay;
            }
        }
    }

    /// <summary>
    /// The metadata of one enumeration type's members: a key text to a member name and
    /// label, as Atlas declared them.
    /// </summary>
    private sealed class EnumRoster
    {
        // How the texts of a key type are compared.
        private enum KeyKind { Integer, Floating, Boolean, Text }

        /// <summary>
        /// Chosen once from the key type and used for every key stored or looked up.
        /// </summary>
        private readonly KeyKind _kind;
        /// <summary>
        /// Keyed by the normalized key text, so different writings of one value share an entry.
        /// </summary>
        private readonly Dictionary<string, (string Name, string? Label)> _members = new(StringComparer.Ordinal);

        private EnumRoster(string keyType)
        {
            // Takes the local name after the last '#', '/' or ':', so "xsd:unsignedInt" becomes
            // "unsignedint" and selects Integer.
            int slash = Math.Max(keyType.LastIndexOf('#'), Math.Max(keyType.LastIndexOf('/'), keyType.LastIndexOf(':')));
            string local = (slash >= 0 ? keyType[(slash + 1)..] : keyType).ToLowerInvariant();
            // An unknown or empty key type falls back to Text, which compares keys exactly.
            _kind = local switch
            {
                "int" or "integer" or "long" or "byte" or "short" or "unsignedint" or "unsignedlong"
                    or "unsignedbyte" or "unsignedshort" or "nonnegativeinteger" or "nonpositiveinteger"
                    or "positiveinteger" or "negativeinteger" => KeyKind.Integer,
                "decimal" or "float" or "double" => KeyKind.Floating,
                "boolean" => KeyKind.Boolean,
                _ => KeyKind.Text
            };
        }

        public static EnumRoster From(EnumTypeDto dto)
        {
            // A missing key type gives a Text roster.
            var roster = new EnumRoster(dto.KeyType ?? string.Empty);
            // A missing member list gives an empty roster, where every Find reports NotDeclared.
            foreach (EnumMemberDto member in dto.Members ?? Array.Empty<EnumMemberDto>())
            {
                // Keys that normalize alike overwrite each other, so in an Integer roster "01" and
                // "1" leave only the later member.
                roster._members[roster.Normalize(member.Key)] = (member.Name, member.Label);
            }

            return roster;
        }

        /// <summary>
        /// The key is normalized like the stored keys: in an Integer roster "+007" parses to 7 and
        /// "1.0" falls back to double and gives "1"; a Floating "2.50" gives "2.5"; a Boolean
        /// "TRUE" gives "true".
        /// </summary>
        public EnumMemberLookup Find(string key)
        {
            if (!_members.TryGetValue(Normalize(key), out (string Name, string? Label) member))
            {
                // The roster arrived and has no such key: Atlas's fact, not a temporary gap.
                return EnumMemberLookup.NotDeclared;
            }

            return EnumMemberLookup.Resolved(member.Name, member.Label);
        }

        /// <summary>
        /// Brings one writing of a key to the key type's canonical text: numbers by their
        /// value, booleans as true or false, and text exactly as written.
        /// </summary>
        private string Normalize(string text) => _kind switch
        {
            // Text keys compare exactly, so "Open" and "open" are different members.
            KeyKind.Text => text,

            // BigInteger parses integer keys of any length.
            KeyKind.Integer when BigInteger.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer)
                => integer.ToString(CultureInfo.InvariantCulture),

            // An integer key that is not written as a whole number is compared by its floating value.
            KeyKind.Integer or KeyKind.Floating when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                => value.ToString("R", CultureInfo.InvariantCulture),

            // Words and digits name the same value; any other text is kept as it is.
            KeyKind.Boolean when bool.TryParse(text, out bool flag) => flag ? "true" : "false",
            KeyKind.Boolean when text == "1" => "true",
            KeyKind.Boolean when text == "0" => "false",

            _ => text
        };
    }

    /// <summary>
    /// One tracked subscription per key in a world, with the needs computed when it was first
    /// tracked.
    /// </summary>
    private sealed class TrackedSub
    {
        /// <summary>
        /// Number of Track calls not yet matched by Untrack; changed with Interlocked under the
        /// gate.
        /// </summary>
        public int Refs;

        public TrackedSub(EgressSubscription sub, EgressMetadataNeeds needs)
        {
            Sub = sub;
            Needs = needs;
        }

        public EgressSubscription Sub { get; }

        public EgressMetadataNeeds Needs { get; }

        public bool NeedsMetadata => Needs != EgressMetadataNeeds.None;

        /// <summary>
        /// False when needs are None or only EnumRosters; for example EnumRosters together with
        /// PropertyLabel gives true.
        /// </summary>
        public bool NeedsInstances => (Needs & ~EgressMetadataNeeds.EnumRosters) != EgressMetadataNeeds.None;
    }

    /// <summary>
    /// What the cache holds about one instance: its label and type from the lookup and its property
    /// values from the value streams.
    /// </summary>
    private sealed class InstanceMetadata
    {
        /// <summary>
        /// Volatile because the lookup writes these fields while views read them without a lock.
        /// </summary>
        public volatile string? Label;
        public volatile string? TypeUri;
        /// <summary>
        /// 0 until a lookup starts, then 1; flipped only through Interlocked.Exchange.
        /// </summary>
        public int RequestedFlag;

        private readonly object _mergeGate = new();
        /// <summary>
        /// An immutable snapshot replaced as a whole, so readers never see a half-merged
        /// dictionary.
        /// </summary>
        private volatile IReadOnlyDictionary<string, string?> _values = new Dictionary<string, string?>();

        public IReadOnlyDictionary<string, string?> Values => _values;

        public bool Requested => Volatile.Read(ref RequestedFlag) == 1;

        /// <summary>
        /// Replaces the values snapshot with one that has the given cells merged in.
        /// </summary>
        public void Merge(IEnumerable<KeyValuePair<string, string?>> cells)
        {
            // Serializes merges so a type loop and a pinned loop for the same instance cannot lose
            // each other's cells.
            lock (_mergeGate)
            {
                // Copy-on-write: each merge copies every value already held and adds or overwrites
                // the new ones.
                var merged = new Dictionary<string, string?>(_values, StringComparer.Ordinal);
                foreach ((string propertyUri, string? value) in cells)
                {
                    merged[propertyUri] = value;
                }

                _values = merged;
            }
        }
    }

    /// <summary>
    /// The per-world state behind View: the fetched data, the tracked subscriptions, the loop
    /// markers, the lease and the token that ends its loops.
    /// </summary>
    private sealed class WorldMetadata : IEgressMetadata
    {
        /// <summary>
        /// Per type, the warning lines already logged; guarded by locking on itself.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _warned = new(StringComparer.Ordinal);

        public WorldMetadata(string branch, string domain)
        {
            Branch = branch;
            Domain = domain;
        }

        public string Branch { get; }

        public string Domain { get; }

        /// <summary>
        /// Declarations of non-enum types, replaced wholesale by OnDescription.
        /// </summary>
        public ConcurrentDictionary<string, EgressTypeDeclaration> Declarations { get; } = new(StringComparer.Ordinal);

        public ConcurrentDictionary<string, InstanceMetadata> Instances { get; } = new(StringComparer.Ordinal);

        public ConcurrentDictionary<string, string> PropertyLabels { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Rosters of the types in EnumTypes, or of types whose description says Enum.
        /// </summary>
        public ConcurrentDictionary<string, EnumRoster> Rosters { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The set of type URIs known to be enums; the byte value is unused.
        /// </summary>
        public ConcurrentDictionary<string, byte> EnumTypes { get; } = new(StringComparer.Ordinal);

        public ConcurrentDictionary<string, TrackedSub> Subs { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Types with a description loop; the byte value is unused.
        /// </summary>
        public ConcurrentDictionary<string, byte> TypeLoops { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Value loops started, keyed "type|" plus type URI or "instance|" plus instance URI.
        /// </summary>
        public ConcurrentDictionary<string, byte> ValueLoops { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The background tasks still running; teardown waits on them.
        /// </summary>
        public ConcurrentDictionary<Task, byte> Background { get; } = new();

        /// <summary>
        /// Cancelled by teardown; every Ensure method checks it before starting work.
        /// </summary>
        public CancellationTokenSource Cts { get; } = new();

        /// <summary>
        /// Set by LeaseLocked under the gate and disposed only by teardown.
        /// </summary>
        public IAtlasHubConnectionLease? Lease { get; set; }

        /// <summary>
        /// Set under the gate when the property-label read starts, so it starts once.
        /// </summary>
        public bool WantsPropertyLabels { get; set; }

        /// <summary>
        /// Whether the warning line is new for the type.
        /// </summary>
        public bool RememberWarning(string typeUri, string line)
        {
            lock (_warned)
            {
                if (!_warned.TryGetValue(typeUri, out HashSet<string>? lines))
                {
                    _warned[typeUri] = lines = new HashSet<string>(StringComparer.Ordinal);
                }

                return lines.Add(line);
            }
        }

        public void ForgetWarnings(string typeUri)
        {
            lock (_warned)
            {
                _warned.Remove(typeUri);
            }
        }

        /// <summary>
        /// Clears the fetched data only; called by teardown after the loops have stopped.
        /// </summary>
        public void Clear()
        {
            Declarations.Clear();
            Instances.Clear();
            PropertyLabels.Clear();
            Rosters.Clear();
        }

        /// <summary>
        /// A leaf is resolved through the instance's type declaration to the column its value is
        /// stored under, and each missing step decides the answer.
        /// </summary>
        public MetadataLookup InstanceProperty(string instanceUri, string leafPath)
        {
            if (!Instances.TryGetValue(instanceUri, out InstanceMetadata? instance))
            {
                return MetadataLookup.Unavailable;
            }

            string? typeUri = instance.TypeUri;
            if (typeUri is null || !Declarations.TryGetValue(typeUri, out EgressTypeDeclaration? declaration))
            {
                return MetadataLookup.Unavailable;
            }

            int dot = leafPath.IndexOf('.');
            // The root is the text before the first dot, so "address.city" has root "address".
            string root = dot < 0 ? leafPath : leafPath[..dot];
            if (!declaration.RootNames.Contains(root))
            {
                // The type does not declare the root, a definite answer, unlike the Unavailable
                // cases, whose data may still arrive.
                return MetadataLookup.NotDeclared;
            }

            if (!declaration.LeavesByPath.TryGetValue(leafPath, out var leaf))
            {
                return MetadataLookup.Unavailable;
            }

            // leaf.Column is the key into the merged values; a stored null reads as Unavailable.
            if (!instance.Values.TryGetValue(leaf.Column, out string? value) || value is null)
            {
                return MetadataLookup.Unavailable;
            }

            return MetadataLookup.Resolved(value);
        }

        public MetadataLookup InstanceLabel(string instanceUri)
        {
            // An empty label reads as Unavailable.
            if (!Instances.TryGetValue(instanceUri, out InstanceMetadata? instance) || string.IsNullOrEmpty(instance.Label))
            {
                return MetadataLookup.Unavailable;
            }

            return MetadataLookup.Resolved(instance.Label);
        }

        public MetadataLookup TypeLabel(string typeUri)
        {
            if (!Declarations.TryGetValue(typeUri, out EgressTypeDeclaration? declaration))
            {
                return MetadataLookup.Unavailable;
            }

            // A declaration without a label falls back to the URI's local name.
            return MetadataLookup.Resolved(string.IsNullOrWhiteSpace(declaration.Label) ? LocalName(typeUri) : declaration.Label);
        }

        public MetadataLookup PropertyLabel(string propertyUri)
        {
            if (!PropertyLabels.TryGetValue(propertyUri, out string? label) || string.IsNullOrEmpty(label))
            {
                return MetadataLookup.Unavailable;
            }

            return MetadataLookup.Resolved(label);
        }

        public EnumMemberLookup EnumMember(string enumTypeUri, string key)
        {
            // A roster without the key answers NotDeclared; a roster not yet received answers
            // Unavailable.
            if (Rosters.TryGetValue(enumTypeUri, out EnumRoster? roster))
            {
                return roster.Find(key);
            }

            return EnumMemberLookup.Unavailable;
        }

        public EgressTypeDeclaration? TypeDeclaration(string typeUri)
        {
            if (!Declarations.TryGetValue(typeUri, out EgressTypeDeclaration? declaration))
            {
                return null;
            }

            return declaration;
        }

        public string? InstanceTypeUri(string instanceUri)
        {
            if (!Instances.TryGetValue(instanceUri, out InstanceMetadata? instance))
            {
                return null;
            }

            return instance.TypeUri;
        }

        private static string LocalName(string uri)
        {
            // Splits on the last ':' or '/', so "ex:Pump" gives "Pump".
            int separator = Math.Max(uri.LastIndexOf(':'), uri.LastIndexOf('/'));
            // No separator, or a separator as the last character as in "ex/", returns the whole
            // URI.
            if (separator < 0 || separator >= uri.Length - 1)
            {
                return uri;
            }

            return uri[(separator + 1)..];
        }
    }
}
