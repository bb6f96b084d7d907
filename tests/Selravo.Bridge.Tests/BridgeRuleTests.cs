/*
 * Exercises the egress building blocks directly, without the HTTP API: destination templates, the
 * row-set decoder, the per-instance dispatcher queue, the egress meter, and one Event Hubs writer
 * built by type name. Batch pairs the shared pump subscription with the decoded rows and the raw
 * wire rows, and every test builds its batches through it. The dispatcher tests use GateTarget,
 * whose Release gate decides when a delivered batch completes, to hold the pump at a known point.
 * The meter test starts its own BridgeHost to obtain the EgressMeter registered there.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Licensing;
using Selravo.Bridge.Microsoft.EventHubs;

namespace Selravo.Bridge.Tests;

/// <summary>The rules the egress jobs rest on.</summary>
public sealed class BridgeRuleTests
{
    /// <summary>
    /// An Instance-mode subscription on branch main and domain plant for Rows.Instance. Tests
    /// derive variants with with-expressions instead of changing it.
    /// </summary>
    private static readonly EgressSubscription Subscription = new("main", "plant", SubscriptionMode.Instance, "", Rows.Instance, "", true, false)
    {
        Name = "pump",
    };

    /// <summary>
    /// Decoding with the same subscription the batch carries keeps the decoded rows in line with
    /// that subscription's mode.
    /// </summary>
    private static EgressBatch Batch(ValueRowSetDto rows) => new(Subscription, EgressRowSetDecoder.Decode(rows, Subscription), rows);

    [Fact]
    public void Destination_templates_expand_escape_and_refuse()
    {
        // MQTT topic levels escape the characters MQTT reserves in an expanded value, not in the template.
        Assert.True(EgressDestinationTemplate.TryResolve("plant/[subscription.branch]/[instance.@uri]", "urn:site/pump+1#", Subscription,
            null!, EgressSegmentRules.MqttTopicLevel, out var topic, out _, out var sanitised));
        // Only the expanded instance URI is escaped: '/', '+' and '#' become %2F, %2B and %23,
        // while the template's own '/' separators stay.
        Assert.Equal("plant/main/urn:site%2Fpump%2B1%23", topic);
        // sanitised lists each changed value with its token, raw value and escaped value; here
        // only the URI token changed.
        Assert.Equal(new EgressSanitisedSegment("instance.@uri", "urn:site/pump+1#", "urn:site%2Fpump%2B1%23"), Assert.Single(sanitised!));

        // Doubled brackets are literal; the subscription's own name fills its token.
        Assert.True(EgressDestinationTemplate.TryResolve("[[raw]]-[Subscription.Name]", Rows.Instance, Subscription, null!, out var literal, out _));
        // [[raw]] yields [raw]. [Subscription.Name] resolves despite the capital S and takes the
        // Name set on the subscription, not its branch or domain.
        Assert.Equal("[raw]-pump", literal);

        // A property of the instance cannot resolve without its metadata: the token is named.
        Assert.False(EgressDestinationTemplate.TryResolve("plant/[instance.flow]", Rows.Instance, Subscription, null!, out _, out var missing));
        // With the metadata argument null, [instance.flow] fails, and the out value names the
        // token instead of an exception being thrown.
        Assert.Equal("instance.flow", missing);

        // A name is the last segment of its URI, whatever separates it.
        Assert.True(EgressDestinationTemplate.TryResolve("types/[type.name]", Rows.Instance, Subscription with { TypeUri = "http://example.org/plant#Pump" },
            null!, out var typeName, out _));
        // Pump is the part after '#' in the type URI.
        Assert.Equal("types/Pump", typeName);

        // A retired single-word token is refused with its replacement; an unknown namespace too.
        Assert.Contains("instance.uri", Assert.Throws<FormatException>(() =>
            EgressDestinationTemplate.TryResolve("[instanceUri]", Rows.Instance, Subscription, null!, out _, out _)).Message);
        // The retired [instanceUri] makes TryResolve throw a FormatException naming instance.uri
        // rather than return false. Validate reports errors for the unknown site namespace and
        // none when every token is known.
        Assert.NotEmpty(EgressDestinationTemplate.Validate("plant/[site.name]"));
        Assert.Empty(EgressDestinationTemplate.Validate("plant/[instance.@uri]/[subscription.domain]"));

        // A type description has no instance to name.
        Assert.NotNull(EgressDestinationTemplate.InstanceTokenError(SubscriptionMode.TypeDescription, "types/[instance.@uri]"));
        // InstanceTokenError returns an error for an instance token in TypeDescription mode; in
        // Type mode the same template passes.
        Assert.Null(EgressDestinationTemplate.InstanceTokenError(SubscriptionMode.Type, "types/[instance.@uri]"));
    }

    [Fact]
    public async Task A_partition_key_that_does_not_resolve_falls_back_but_a_hub_that_does_not_drops_the_row()
    {
        // One recording producer is shared by both writers below, so its Sends accumulate across
        // them.
        var producer = TargetBuildTests.Producer.Create();
        // The writer's internal type is created by its full name from the Event Hubs assembly,
        // with the options, the producer and a null logger. Its partition key template
        // [instance.line] does not resolve for this row.
        var writer = Internal.Create<IEgressTarget>(typeof(EventHubsEgressOptions).Assembly, "Selravo.Bridge.Microsoft.EventHubs.EventHubsEgressWriter",
            new EventHubsEgressOptions
            {
                ConnectionString = "Endpoint=sb://plant.servicebus.windows.net/;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0",
                DefaultEventHubName = "telemetry",
                Subscriptions = new Dictionary<string, EventHubsEgressSubscriptionOptions>
                {
                    ["pump"] = new() { Branch = "main", Domain = "plant", Mode = SubscriptionMode.Instance, InstanceUri = Rows.Instance, PartitionKey = "[instance.line]" },
                },
            }, producer, NullLogger.Instance);
        await writer.OnRowSetAsync(Batch(Rows.Of((21.5, "running"))), CancellationToken.None);
        // One send holding one event: the unresolved partition key did not stop the row.
        var sent = Assert.Single(Assert.Single(((TargetBuildTests.Producer)producer).Sends));
        // The event goes to DefaultEventHubName with no partition key.
        Assert.Equal(("telemetry", (string?)null), (Internal.Get<string>(sent, "EventHubName"), Internal.Get<string?>(sent, "PartitionKey")));

        // No default hub and an unresolvable EventHubName template leave this writer nowhere to
        // send.
        var dropping = Internal.Create<IEgressTarget>(typeof(EventHubsEgressOptions).Assembly, "Selravo.Bridge.Microsoft.EventHubs.EventHubsEgressWriter",
            new EventHubsEgressOptions
            {
                ConnectionString = "Endpoint=sb://plant.servicebus.windows.net/;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0",
                Subscriptions = new Dictionary<string, EventHubsEgressSubscriptionOptions>
                {
                    ["pump"] = new() { Branch = "main", Domain = "plant", Mode = SubscriptionMode.Instance, InstanceUri = Rows.Instance, EventHubName = "[instance.line]" },
                },
            }, producer, NullLogger.Instance);
        await dropping.OnRowSetAsync(Batch(Rows.Of((21.5, "running"))), CancellationToken.None);
        // The only send is still the first writer's, so this row was dropped.
        Assert.Single(((TargetBuildTests.Producer)producer).Sends);
    }

    [Fact]
    public void Row_sets_decode_presence_nulls_and_per_row_instances()
    {
        // Two rows are encoded here. Row 1's temperature is null by its null mask, and its
        // watermark has long.MaxValue ticks. Present is true for Temperature and false for State.
        var wire = new ValueRowSetDto(["urn:a", "urn:b"],
            new CompoundRowSet(2,
            [
                new DoubleColumn(Rows.Temperature, [false, true], [1.5, 0]),
                new StringColumn(Rows.State, [false, false], ["on", "off"]),
            ]),
            [Rows.Time.Ticks, long.MaxValue], 0, Anchors: [Rows.Time.Ticks, Rows.Time.Ticks], Present: [true, false]);

        // A type stream names each row's instance; the present mask marks absent columns.
        var type = EgressRowSetDecoder.Decode(wire, Subscription with { Mode = SubscriptionMode.Type });
        // In Type mode each row takes its InstanceUri from the wire's URI list, by position.
        Assert.Equal(["urn:a", "urn:b"], type.Rows.Select(r => r.InstanceUri));
        Assert.Equal([EgressColumnType.Double, EgressColumnType.String], type.Columns.Select(c => c.Type));
        Assert.True(type.Rows[0].TryGetCell(Rows.Temperature, out var temperature));
        // Row 0 temperature decodes as (true, false, 1.5). Row 1 temperature is (true, true, null)
        // from its null mask. Row 0 state is (false, false, null), though the wire holds "on",
        // because Present marks State absent.
        Assert.Equal(new EgressCell(Rows.Temperature, EgressColumnType.Double, true, false, 1.5), temperature);
        Assert.Equal(new EgressCell(Rows.Temperature, EgressColumnType.Double, true, true, null), type.Rows[1].Cells[0]);
        Assert.Equal(new EgressCell(Rows.State, EgressColumnType.String, false, false, null), type.Rows[0].Cells[1]);
        // Rows.Time ticks decode back to Rows.Time, while long.MaxValue ticks decode to a null
        // watermark.
        Assert.Equal((Rows.Time, (DateTime?)null), (type.Rows[0].Watermark!.Value, type.Rows[1].Watermark));
        // Anchors come back as UTC DateTime values.
        Assert.Equal(DateTimeKind.Utc, type.Rows[0].Anchor!.Value.Kind);

        // An instance stream leaves the row's instance to the subscription.
        Assert.All(EgressRowSetDecoder.Decode(wire, Subscription).Rows, r => Assert.Null(r.InstanceUri));
    }

    [Fact]
    public async Task Dispatcher_waits_or_drops_the_oldest_when_an_instance_queue_is_full()
    {
        // The same scenario runs once per backpressure mode, each time with a fresh target and a
        // dispatcher whose instance queue holds one batch.
        foreach (var mode in new[] { BackpressureMode.Wait, BackpressureMode.DropOldest })
        {
            var target = new GateTarget();
            await using var dispatcher = new EgressDispatcher(1, mode, NullLogger<EgressDispatcher>.Instance);
            dispatcher.AddInstance("i", target);

            // The first batch is taken by the pump and held there; the second fills the queue.
            await dispatcher.EnqueueRowSetAsync("i", Batch(Rows.Of((1, "a"))), CancellationToken.None);
            // Until the target has entered, the first batch might still sit in the queue, which
            // would change what counts as full.
            await Loopback.UntilAsync(() => Task.FromResult(target.Entered.Count == 1 ? "" : null), "the pump to take the first batch");
            await dispatcher.EnqueueRowSetAsync("i", Batch(Rows.Of((2, "b"))), CancellationToken.None);
            // With the queue full, Wait keeps this enqueue pending, while DropOldest completes it
            // and counts one dropped batch.
            var third = dispatcher.EnqueueRowSetAsync("i", Batch(Rows.Of((3, "c"))), CancellationToken.None).AsTask();

            if (mode == BackpressureMode.Wait)
                Assert.False(third.IsCompleted);
            else
                Assert.Equal(1, Assert.Single(dispatcher.GetStatuses()).DroppedBatches);

            // Opening the gate lets batch 1 finish, and every later batch passes straight through
            // because the TaskCompletionSource stays completed.
            target.Release.SetResult();
            await third;
            // Wait delivers all three in order. DropOldest loses batch 2, the one queued when
            // batch 3 arrived.
            var expected = mode == BackpressureMode.Wait ? new double[] { 1, 2, 3 } : [1, 3];
            await Loopback.UntilAsync(() => Task.FromResult(target.Delivered.Count == expected.Length ? "" : null), "the queue to drain");
            Assert.Equal(expected, target.Delivered);
        }
    }

    [Fact]
    public async Task Egress_meter_sends_holds_past_the_licensed_volume_and_drops_what_never_fits()
    {
        // The unlicensed Bridge's default tier: 32 MB an hour, refused past 1% over.
        await using var bridge = new BridgeHost();
        var meter = bridge.Services.GetRequiredService<EgressMeter>();

        // Read as a ceiling of 32,000,000 with a 1% margin up to 32,320,000: this 30,000,000 batch
        // is sent and reserved in full.
        var first = meter.Check(30_000_000);
        Assert.Equal((EgressGateOutcome.Send, 30_000_000L), (first.Outcome, first.Reserved));
        // 30,000,000 + 2,200,000 = 32,200,000, which is over the ceiling but inside the margin, so
        // the batch is sent with a warning.
        var over = meter.Check(2_200_000);
        Assert.Equal(EgressGateOutcome.SendWithWarning, over.Outcome);
        // A further 1,000,000 would reach 33,200,000, past the margin, so it is held with nothing
        // reserved, a retry time and a reason.
        var held = meter.Check(1_000_000);
        Assert.Equal((EgressGateOutcome.Hold, false, 0L), (held.Outcome, held.Proceed, held.Reserved));
        Assert.NotNull(held.RetryAtUtc);
        Assert.False(string.IsNullOrEmpty(held.Reason));

        // What is released makes room again; a batch larger than the ceiling itself never fits.
        meter.Abandon(first);
        // Abandoning the first reservation frees its 30,000,000, so a 1,000,000 batch fits again.
        Assert.Equal(EgressGateOutcome.Send, meter.Check(1_000_000).Outcome);
        // 40,000,000 exceeds the whole allowance on its own, so it is dropped rather than held.
        Assert.Equal(EgressGateOutcome.Drop, meter.Check(40_000_000).Outcome);

        // The dispatcher asks the meter before the target: a dropped batch never reaches it.
        var target = new GateTarget();
        // The gate is opened at once, so the target never blocks in this part.
        target.Release.SetResult();
        await using var dispatcher = new EgressDispatcher(8, BackpressureMode.Wait, NullLogger<EgressDispatcher>.Instance, meter);
        dispatcher.AddInstance("i", target);
        // Only the small batch reaches the target afterwards, so the batch with the
        // 40,000,000-character state was dropped by the meter before the target.
        await dispatcher.EnqueueRowSetAsync("i", Batch(Rows.Of((1, new string('x', 40_000_000)))), CancellationToken.None);
        await dispatcher.EnqueueRowSetAsync("i", Batch(Rows.Of((2, "small"))), CancellationToken.None);
        await Loopback.UntilAsync(() => Task.FromResult(target.Delivered.Count == 1 ? "" : null), "the small batch");
        Assert.Equal([2.0], target.Delivered);
    }

    /// <summary>A target that holds its first batch until released and records each temperature it gets.</summary>
    private sealed class GateTarget : IEgressTarget
    {
        public ConcurrentQueue<double> Entered { get; } = new();
        public List<double> Delivered { get; } = [];
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Reads the first row's first cell, which these tests fill with the temperature. It is
        /// recorded on entry and again on delivery, so Entered shows a taken batch even while
        /// Release is pending.
        /// </summary>
        public async Task OnRowSetAsync(EgressBatch batch, CancellationToken cancellationToken)
        {
            var value = (double)batch.Rows.Rows[0].Cells[0].Value!;
            Entered.Enqueue(value);
            await Release.Task;
            // Delivered is a plain list, so additions are taken under its lock.
            lock (Delivered)
                Delivered.Add(value);
        }

        public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
