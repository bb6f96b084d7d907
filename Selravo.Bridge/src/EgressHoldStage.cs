using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge;

/// <summary>Operator-facing log for the egress gate.</summary>
internal static class EgressHoldLog
{
    /// <summary>
    /// Stands in for the instance name in logs for the shared queue that description batches and
    /// rows without an instance use.
    /// </summary>
    public const string DescriptionInstance = "(type description)";

    /// <summary>
    /// Logged once per queue, when the first row is evicted; a null token is printed as "unknown".
    /// </summary>
    public static void Overflow(
        ILogger log,
        EgressSubscription subscription,
        string instance,
        string token,
        int cap)
        => log.LogWarning(
            "Subscription '{Name}' instance '{Instance}': {Cap} rows are held because a "
          + "destination has no value for [{Token}] yet, and the oldest held rows are now "
          + "being dropped. Set the property, declare it on the type, or use "
          + "[instance.@name] instead. Further drops for this instance are not logged "
          + "until the hold clears.",
            subscription.Name, instance, cap, token ?? "unknown");

    public static void OverflowEnum(
        ILogger log,
        EgressSubscription subscription,
        string instance,
        string enumType,
        int cap)
        => log.LogWarning(
            "Subscription '{Name}' instance '{Instance}': {Cap} rows are held because "
          + "the members of enumeration type '{EnumType}' are not known yet "
          + "(Enum values is set to {EnumValues}), and the oldest held rows are now being "
          + "dropped. Check that the type exists in the model, or set Enum values to Key. "
          + "Further drops for this instance are not logged until the hold clears.",
            subscription.Name, instance, cap, enumType, subscription.EnumValues);

    /// <summary>
    /// The dropped suffix is omitted entirely when nothing was dropped, so a clean release reads as
    /// one short sentence.
    /// </summary>
    public static void Released(
        ILogger log,
        EgressSubscription subscription,
        string instance,
        int released,
        int dropped,
        TimeSpan after)
        => log.LogInformation(
            "Subscription '{Name}' instance '{Instance}': released {Released} held rows "
          + "after {Seconds:0.#} s{Dropped}.",
            subscription.Name,
            instance,
            released,
            after.TotalSeconds,
            dropped > 0 ? $" ({dropped} older rows were dropped over the cap)" : string.Empty);

    public static void Cleared(ILogger log, EgressSubscription subscription, int rows)
        => log.LogDebug(
            "Subscription '{Name}': discarded {Rows} held rows on reset; the new snapshot "
          + "supersedes them.",
            subscription.Name,
            rows);
}

/// <summary>
/// Holds rows that still carry a destination placeholder with no value to fill it, so that the
/// record they belong to is written once rather than twice.
/// </summary>
/// <remarks>
/// <para>
/// Templates are resolved per delivered batch as values arrive, and the instance
/// identifier comes from the client's own snapshot rather than the server. A destination
/// that resolves while its identifier has no value yet is therefore opened on the bare
/// client name and rows are then written under <c>.../Simulated/</c>; when the server's
/// value arrives the transport declares a second destination and everything written
/// afterwards goes under the instance. Destinations cannot be combined after first
/// declaration, so nothing already written can move.
/// </para>
/// <para>
/// That hazard is specific to placeholders: with <c>.../{Name}/</c> an absent value resolves
/// to nothing and the client name is already correct. This stage therefore holds only when a
/// subscription under a resolving scope still has a placeholder without a value, and keeps
/// each instance's held rows in arrival order. The moment the last one resolves the whole
/// backlog is released in order, as one execution batch per destination, so the first record
/// opened there carries the instance identifier.
/// </para>
/// <para>
/// Held memory is bounded per instance. Past the bound the oldest held rows are dropped with
/// a warning rather than growing without limit, the tail is never rehomed (which would put
/// two rows for one timestamp at one path), and the loss has a single, named cause.
/// </para>
/// <para>Order is untouched: a row for an unresolved instance is held and later rows for that
/// instance queue behind it, so releasing them in sequence preserves per-instance order, which
/// is what the samples table's equal-timestamp handling depends on.</para>
/// </remarks>
internal sealed class EgressHoldStage
{
    private readonly EgressSubscription _sub;
    private readonly IEgressMetadata _metadata;
    private readonly string[] _templates;
    private readonly bool _enumValues;
    private readonly int _cap;
    private readonly ILogger _log;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, HeldQueue> _queues = new(StringComparer.Ordinal);
    private int _heldRows;

    private EgressHoldStage(
        EgressSubscription sub,
        IEgressMetadata metadata,
        string[] templates,
        bool enumValues,
        int cap,
        ILogger log,
        TimeProvider time)
    {
        _sub = sub;
        _metadata = metadata;
        _templates = templates;
        _enumValues = enumValues;
        // A cap below one would evict before every enqueue, so at least one item is always
        // retained per queue.
        _cap = Math.Max(1, cap);
        _log = log;
        _time = time;
    }

    /// <summary>Null when no destination on the subscription can hold anything, so the stage
    /// costs nothing for the common case.</summary>
    public static EgressHoldStage? For(
        EgressSubscription sub,
        IEgressMetadata? metadata,
        int cap,
        ILogger log,
        TimeProvider? time = null)
    {
        // Without metadata nothing can ever resolve, so holding would never release; the stage is
        // disabled instead.
        if (metadata is null)
        {
            return null;
        }

        // Only templates that depend on model values can fail to resolve, so the rest are never
        // rechecked.
        var templates = sub.DestinationTemplates
            .Where(EgressDestinationTemplate.RequiresMetadata)
            .ToArray();

        // Enumeration values need the model too, but only where rows are delivered: a hold
        // keyed to a description batch would wait on a different trigger and release early.
        var enumValues = sub.EnumValues != EgressEnumValues.Key
                         && sub.Mode != SubscriptionMode.TypeDescription;

        // Null means callers deliver directly with no per-row resolution cost.
        return templates.Length == 0 && !enumValues
            ? null
            : new EgressHoldStage(sub, metadata, templates, enumValues, cap, log, time ?? TimeProvider.System);
    }

    /// <summary>Rows currently held, for the connector's <c>held</c> counter.</summary>
    public int HeldRows => Volatile.Read(ref _heldRows);

    public bool HasHeld => HeldRows > 0;

    /// <summary>
    /// Splits a batch: rows whose destination resolves are delivered in arrival order; the
    /// rest, and every row of an instance that already has held rows, are held. A batch with
    /// nothing held is delivered as-is.
    /// </summary>
    public void Admit(EgressBatch batch, List<EgressBatch> deliver)
    {
        // The pass list stays null until the first held row, so a fully resolving batch is
        // forwarded unchanged without copying.
        IReadOnlyList<EgressRow> rows = batch.Rows.Rows;
        List<EgressRow>? pass = null;
        var held = false;

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var key = KeyOf(row.InstanceUri ?? _sub.InstanceUri);

            // Once an instance has any held rows, everything after them waits too. Admitting
            // a later row ahead of an earlier one would write the younger value first, and the
            // tree keeps the latest sequence number, so the visible history would run backwards.
            var queued = _queues.TryGetValue(key, out var q) && q.Items.Count > 0;

            // A row under a non-placeholder template resolves to its client name at once, so
            // only a placeholder with nothing to fill it holds anything.
            var pending = queued || !Resolves(row.InstanceUri ?? _sub.InstanceUri, batch, row);

            // The queued check comes first so a later row that would resolve still waits behind an
            // earlier held one for the same instance.
            if (pending)
            {
                if (!held)
                {
                    held = true;
                    // On the first held row, every earlier row in this batch resolved and is
                    // copied into pass; later resolving rows are appended as they come.
                    pass = new List<EgressRow>(rows.Count);
                    for (var j = 0; j < i; j++)
                    {
                        pass.Add(rows[j]);
                    }
                }

                // Row and description items for a null instance share the empty-string key and
                // therefore one queue and one cap.
                Hold(key, row.InstanceUri ?? _sub.InstanceUri, new HeldItem(batch, row, null));
            }
            else
            {
                pass?.Add(row);
            }
        }

        if (!held)
        {
            deliver.Add(batch);
            return;
        }

        // When every row was held, nothing is delivered rather than an empty batch.
        if (pass!.Count > 0)
        {
            deliver.Add(Rebuild(batch, pass));
        }
    }

    /// <summary>
    /// Holds a description batch whose destinations do not resolve yet, so its
    /// <see cref="DeclaredType"/> and column declarations are written after the snapshot that
    /// opens the record rather than before it.
    /// </summary>
    /// <remarks>
    /// Descriptions carry no instance of their own, so they share the queue of rows that have
    /// none either. Every description that follows a held one waits too, for the same ordering
    /// reason as rows.
    /// </remarks>
    public void Admit(EgressDescriptionBatch batch, List<EgressDescriptionBatch> deliver)
    {
        // Descriptions always use the empty-string key, the same queue as rows whose instance and
        // subscription instance are both null.
        var key = KeyOf(null);

        var queued = _queues.TryGetValue(key, out var q) && q.Items.Count > 0;

        // With null batch and row the enumeration check always passes, so a description waits only
        // on destination placeholders.
        if (queued || !Resolves(null, null, null))
        {
            Hold(key, null, new HeldItem(null, null, batch));
            return;
        }

        deliver.Add(batch);
    }

    /// <summary>
    /// Releases, in arrival order, every held row whose destination has resolved since the
    /// last batch, delivering released rows into <paramref name="deliver"/> as an ordinary
    /// execution batch. An instance whose backlog empties is forgotten.
    /// </summary>
    public void Recheck(
        List<EgressBatch> deliver,
        List<EgressDescriptionBatch> deliverDescriptions)
    {
        // Cheap exit for the usual case of nothing held.
        if (_queues.Count == 0)
        {
            return;
        }

        List<string>? spent = null;
        var released = 0;

        foreach (var (key, q) in _queues)
        {
            // Per source rather than one list per instance: a released description batch must
            // execute before the rows from the snapshot held behind it (the snapshot that
            // opens the record), so consecutive same-source items form one batch each and a
            // source change closes the batch before it.
            EgressBatch? runSource = null;
            List<EgressRow>? run = null;

            // Release stops at the first unresolved head even if later items would resolve,
            // preserving arrival order within the queue.
            while (q.Items.TryPeek(out var head)
                   && Resolves(UriOf(head), head.Source, head.Row))
            {
                q.Items.Dequeue();
                q.Released++;
                released++;

                // Descriptions are delivered directly and do not close the current row run.
                if (head.Description is { } description)
                {
                    deliverDescriptions.Add(description);
                    continue;
                }

                // Rows from different source batches are never merged, because Rebuild keeps the
                // column set of one source. Source sequence A, A, B yields two batches.
                if (runSource is not null && !ReferenceEquals(runSource, head.Source))
                {
                    deliver.Add(Rebuild(runSource, run!));
                    runSource = null;
                    run = null;
                }

                runSource ??= head.Source;
                (run ??= new List<EgressRow>()).Add(head.Row!);
            }

            if (runSource is not null)
            {
                deliver.Add(Rebuild(runSource, run!));
            }

            // Removal is deferred to after the loop because the dictionary cannot be modified
            // while it is being enumerated.
            if (q.Items.Count == 0)
            {
                (spent ??= new()).Add(key);

                // An instance is forgotten once its backlog empties, so a new one means a new
                // resolution; the warning rearms with it.
                EgressHoldLog.Released(
                    _log,
                    _sub,
                    q.Instance ?? EgressHoldLog.DescriptionInstance,
                    q.Released,
                    q.Dropped,
                    _time.GetElapsedTime(q.StartedAt));
            }
        }

        if (spent is not null)
        {
            foreach (var key in spent)
            {
                _queues.Remove(key);
            }
        }

        // One atomic adjustment per recheck keeps HeldRows consistent for concurrent readers of
        // the counter.
        if (released > 0)
        {
            Interlocked.Add(ref _heldRows, -released);
        }
    }

    /// <summary>
    /// Discards everything held, for a reset: the snapshot that follows supersedes it, and
    /// retaining rows across a reset would re-emit their old values afterwards. Returns the
    /// number discarded for the connector's log.
    /// </summary>
    public int Clear()
    {
        // The count is read before clearing so the log and return value report what was discarded.
        var n = _heldRows;
        _queues.Clear();

        if (n > 0)
        {
            EgressHoldLog.Cleared(_log, _sub, n);
        }

        Volatile.Write(ref _heldRows, 0);
        return n;
    }

    /// <summary>
    /// An empty string cannot collide with a real instance URI key only if URIs are never empty;
    /// null instances all share it.
    /// </summary>
    private static string KeyOf(string? instanceUri) => instanceUri ?? string.Empty;

    /// <summary>
    /// The identifier a held item waits on: the row's own instance, else the subscription's;
    /// a description has none.
    /// </summary>
    private string? UriOf(HeldItem item)
        => item.Description is not null
            ? null
            : item.Row!.InstanceUri ?? _sub.InstanceUri;

    private static EgressBatch Rebuild(EgressBatch source, List<EgressRow> rows)
        => source with { Rows = new EgressRowSet(source.Rows.Columns, rows) };

    /// <summary>
    /// A row is held only when some enabled destination template contains a case-sensitive
    /// <c>{@name}</c> placeholder that resolves to no value and no default, that is, when an
    /// absent value means the destination would be opened on the bare instance name and then
    /// rehomed once one arrives. A template that resolves is delivered immediately, even while
    /// another instance is unresolved, so a missing Name cannot capture every row.
    /// </summary>
    private bool Resolves(string? instanceUri, EgressBatch? batch, EgressRow? row)
        => FirstUnresolved(instanceUri) is null
           && FirstUnresolvedEnum(batch, row) is null;

    /// <summary>
    /// For a <see cref="EgressEnumValues.Name"/> subscription, the type URI of a
    /// non-empty enumeration-valued cell whose member does not resolve yet, so the
    /// row follows the same hold-then-release contract as an unresolved placeholder. Null
    /// when no cell is waiting, or when the values are already the raw keys, which are
    /// present in the payload and need nothing fetched.
    /// </summary>
    private string? FirstUnresolvedEnum(EgressBatch? batch, EgressRow? row)
    {
        // Description items pass null batch and row, so they never wait on enumeration members.
        if (!_enumValues || batch is null || row is null)
        {
            return null;
        }

        var instanceUri = row.InstanceUri ?? _sub.InstanceUri;

        // In Type and TypeProperty modes the type comes from the subscription; otherwise it is looked
        // up per instance and may be unknown.
        var typeUri = _sub.Mode is SubscriptionMode.Type or SubscriptionMode.TypeProperty
            ? _sub.TypeUri
            : instanceUri is null
                ? null
                : _metadata.InstanceTypeUri(instanceUri);
        var declaration = typeUri is null ? null : _metadata.TypeDeclaration(typeUri);

        // With a null type URI the instance itself is named, prefixed, so the warning still points
        // somewhere.
        if (declaration is null)
        {
            // The type is not in the model yet, so none of its members can be known and the
            // row waits on the type itself.
            return typeUri ?? "instance:" + instanceUri;
        }

        foreach (var cell in row.Cells)
        {
            // Absent or null cells have no member to look up and never hold a row.
            if (!cell.IsPresent || cell.IsNull || cell.Value is null)
            {
                continue;
            }

            // Leaves are keyed by their record-relative element path and each names the
            // enumeration its value belongs to, so the cell is matched directly against the
            // leaves rather than by walking record members.
            foreach (var leaf in declaration.LeavesByPath.Values)
            {
                if (leaf.EnumTypeUri is null
                    || !string.Equals(leaf.Column, cell.PropertyUri, StringComparison.Ordinal))
                {
                    continue;
                }

                var key = EgressEnumValueSubstitution.CanonicalKey(cell.Value);

                // Only an Unavailable lookup holds; a member known to be missing releases the row
                // rather than waiting forever.
                if (_metadata.EnumMember(leaf.EnumTypeUri, key).Status
                    != MetadataLookupStatus.Unavailable)
                {
                    continue;
                }

                return leaf.EnumTypeUri;
            }
        }

        return null;
    }

    /// <returns>The name of an unresolved placeholder, or null when every template fills.</returns>
    private string? FirstUnresolved(string? instanceUri)
    {
        string? reason = null;

        foreach (var template in _templates)
        {
            try
            {
                // The resolved destination itself is discarded; only whether it resolves and what
                // is missing matter here.
                if (!EgressDestinationTemplate.TryResolve(
                        template, instanceUri, _sub, _metadata, out _, out var missing))
                {
                    // Record the first one for the overflow warning, then stop: any
                    // unresolved placeholder is enough to hold the row, and further scans
                    // against the live model are wasted work on every held row.
                    reason = missing ?? string.Empty;
                    // A null missing name becomes an empty string so the result stays non-null and
                    // still signals a hold.
                    break;
                }
            }
            catch (FormatException)
            {
                // A malformed template cannot hold anything; the scan keeps going.
            }
        }

        return reason;
    }

    private void Hold(string key, string? instance, HeldItem item)
    {
        if (!_queues.TryGetValue(key, out var q))
        {
            _queues[key] = q = new HeldQueue(instance, _time.GetTimestamp());
        }

        // At the cap, the oldest item is evicted before the new one is enqueued, so the queue
        // never exceeds the cap and the newest rows survive.
        if (q.Items.Count >= _cap)
        {
            var evicted = q.Items.Dequeue();
            q.Dropped++;
            Interlocked.Decrement(ref _heldRows);

            if (!q.Warned)
            {
                q.Warned = true;
                // The evicted item's cause is tried first; the queue's instance is the fallback if
                // that item has since become resolvable.
                var token = FirstUnresolved(UriOf(evicted)) ?? FirstUnresolved(instance);

                // Name the enumeration when a placeholder was not the cause, so the operator
                // is pointed at the real fix (the type is not loaded, or enum values are off)
                // rather than at model values that are already present.
                var enumType = token is null
                    ? FirstUnresolvedEnum(evicted.Source, evicted.Row)
                    : null;

                // The enum check runs only when no placeholder is missing, since a placeholder is
                // reported in preference.
                if (enumType is not null)
                {
                    EgressHoldLog.OverflowEnum(
                        _log,
                        _sub,
                        instance ?? EgressHoldLog.DescriptionInstance,
                        enumType,
                        _cap);
                }
                else
                {
                    EgressHoldLog.Overflow(
                        _log,
                        _sub,
                        instance ?? EgressHoldLog.DescriptionInstance,
                        token,
                        _cap);
                }
            }
        }

        q.Items.Enqueue(item);
        Interlocked.Increment(ref _heldRows);
    }

    private sealed class HeldQueue(string? instance, long startedAt)
    {
        public Queue<HeldItem> Items { get; } = new();

        public string? Instance { get; } = instance;

        /// <summary>Monotonic timestamp of the first hold, for the release summary.</summary>
        public long StartedAt { get; } = startedAt;

        /// <summary>
        /// Reset only by dropping the whole queue, which happens on full release or Clear.
        /// </summary>
        public bool Warned;

        public int Dropped;

        public int Released;
    }

    private readonly record struct HeldItem(
        EgressBatch? Source,
        EgressRow? Row,
        EgressDescriptionBatch? Description);
}
