using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Microsoft.AspNetCore.SignalR;

namespace Selravo.Atlas.Presentation.Hubs;

public sealed partial class AtlasHub : Hub
{
    /// <summary>
    /// Streams aligned rowsets for one entity across <c>[fromTicks, toTicks]</c> in
    /// <see cref="SliceTicks"/>-wide slices. With no series, only a single snapshot row at
    /// <paramref name="toTicks"/> is emitted (if one exists). Empty slices are skipped.
    /// </summary>
    private static async IAsyncEnumerable<ValueRowSetDto> StreamEntitySlicesAsync(
        IPropertyRetrievalService svc,
        int entityId,
        IReadOnlyList<InstanceProjection.SeriesUnit> series,
        IReadOnlyList<InstanceProjection.ConstantUnit> constants,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // With no series there is nothing to slice, so only one point-in-time row at toTicks can
        // be produced.
        if (series.Count == 0)
        {
            var row = await InstanceProjection.SnapshotRowAsync(svc, entityId, series, constants, toTicks, ct);
            if (row is not null)
            {
                yield return InstanceProjection.BuildAlignedRowset(
                    series,
                    constants,
                    new (string?, IReadOnlyList<PointNormalizer.AlignedRow>)[] { (null, new[] { row }) },
                    false,
                    DateTime.UtcNow.Ticks);
            }
            yield break;
        }

        // When fromTicks is greater than toTicks the loop never runs and nothing is emitted.
        for (var sliceStart = fromTicks; sliceStart <= toTicks; sliceStart += SliceTicks)
        {
            ct.ThrowIfCancellationRequested();
            // The last slice is the one whose full width would pass toTicks; it is clipped to end
            // exactly at toTicks. For example, from 0 to 25 with a width of 10 gives 0-10, 10-20
            // and a last slice 20-25.
            var isLast = sliceStart + SliceTicks > toTicks;
            var sliceEnd = isLast ? toTicks : sliceStart + SliceTicks;
            var rows = await AlignEntitySliceAsync(svc, entityId, series, constants, sliceStart, sliceEnd, isLast, ct);
            if (rows.Count == 0)
                continue;

            yield return InstanceProjection.BuildAlignedRowset(
                series,
                constants,
                new (string?, IReadOnlyList<PointNormalizer.AlignedRow>)[] { (null, rows) },
                false,
                DateTime.UtcNow.Ticks);
        }
    }

    /// <summary>
    /// Registers a live feed under <paramref name="key"/>, yields the snapshot rowsets first and
    /// then relays everything pushed into the live feed until cancellation. The registration
    /// (and the optional worker activation) is released when the stream ends.
    /// </summary>
    private async IAsyncEnumerable<ValueRowSetDto> SnapshotThenLiveAsync(
        string key,
        Func<CancellationToken, IAsyncEnumerable<ValueRowSetDto>> snapshot,
        FullRowWorkerKey? workerKey,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var live = Channel.CreateUnbounded<ValueRowSetDto>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });
        if (workerKey is { } activeKey)
            _projectionLifecycle.Activate(activeKey);
        // Registering before the snapshot starts means no update pushed between the snapshot read
        // and the live relay is lost.
        var registrationId = _registry.Register(key, live.Writer);
        try
        {
            // Snapshot rows are yielded while the live feed is already registered, so updates that
            // arrive during the snapshot wait in the unbounded channel and are relayed afterwards.
            await foreach (var rowset in snapshot(ct).WithCancellation(ct))
                yield return rowset;

            await foreach (var rowset in live.Reader.ReadAllAsync(ct))
                yield return rowset;
        }
        finally
        {
            // Unregistering comes before completing the writer, so the registry stops handing out
            // this writer before it is closed.
            _registry.Unregister(key, registrationId);
            if (workerKey is { } releasedKey)
                _projectionLifecycle.Deactivate(releasedKey);
            // TryComplete with no error ends the channel without throwing if it was already
            // completed.
            live.Writer.TryComplete(null);
        }
    }
}
