/*
 * Drives three message plug-ins, Kafka, MQTT and Sparkplug B, through the Bridge host and checks
 * what a real broker receives. Each test first calls the plug-in's test endpoint with the broker's
 * address. It then creates an instance whose single subscription is named "pump" and pushes rows
 * through EgressAsync. Kafka runs on librdkafka's mock cluster and is read back with a consumer.
 * The MQTT tests run on a Mosquitto broker read through Subscriber, whose message handler fills a
 * queue that TakeAsync drains in arrival order.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Confluent.Kafka;
using Google.Protobuf;
using MQTTnet;
using Org.Eclipse.Tahu.Protobuf;

namespace Selravo.Bridge.Tests;

/// <summary>
/// The message plug-ins' jobs: an instance of each message plug-in, loaded by the Bridge's own Program, sends
/// the rows its subscription hands to its pump to a broker the test runs and reads back.
/// </summary>
public sealed class MessageJobTests(BridgeHost bridge) : IClassFixture<BridgeHost>
{
    private readonly BridgeHost _bridge = bridge;

    [Fact]
    public async Task Kafka_rows_are_produced_to_the_templated_topic()
    {
        // librdkafka's own mock cluster lives as long as the client that asked for it.
        using var cluster = new AdminClientBuilder(new Dictionary<string, string> { ["test.mock.num.brokers"] = "1" }).Build();
        // The cluster was asked for one broker, so Single both picks it and fails if the metadata
        // lists any other count.
        var broker = cluster.GetMetadata(TimeSpan.FromSeconds(10)).Brokers.Single();
        // The same "host:port" string goes to the test endpoint, the instance and the consumer, so
        // all three talk to the one mock broker.
        var bootstrap = $"{broker.Host}:{broker.Port}";

        using var client = _bridge.CreateClient();
        // The endpoint's JSON is checked as a substring, so only the exact form "success":true
        // with no space passes.
        var test = await client.PostAsJsonAsync("/app/plugins/Apache.Kafka/test", new { Settings = new { BootstrapServers = bootstrap } });
        Assert.Contains("\"success\":true", await test.Content.ReadAsStringAsync());

        // The topic template resolves against the subscription name, so
        // "bridge-[subscription.name]" with "pump" becomes the "bridge-pump" topic the consumer
        // subscribes to below.
        var id = await _bridge.CreateInstanceAsync("Apache.Kafka", new
        {
            BootstrapServers = bootstrap,
            Subscriptions = new Dictionary<string, object> { ["pump"] = Rows.Subscription(new { Topic = "bridge-[subscription.name]" }) },
        });
        await _bridge.EgressAsync(id, Rows.Of((21.5, "running"), (22.0, "stopped")));

        // Earliest offsets let the consumer read records that were produced before its group got
        // its partition.
        using var consumer = new ConsumerBuilder<string, string>(new ConsumerConfig
        {
            BootstrapServers = bootstrap,
            GroupId = "test",
            AutoOffsetReset = AutoOffsetReset.Earliest,
        }).Build();
        consumer.Subscribe("bridge-pump");
        var records = new List<ConsumeResult<string, string>>();
        // The loop ends at two records or after 30 seconds, and the count assertion after it
        // reports a shortfall.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (records.Count < 2 && DateTime.UtcNow < deadline)
        {
            // The topic appears once the plug-in's first record creates it.
            try
            {
                // Consume returns null when 200 ms pass with no record, and the pattern skips that
                // case.
                if (consumer.Consume(TimeSpan.FromMilliseconds(200)) is { } record)
                    records.Add(record);
            }
            catch (ConsumeException e) when (e.Error.Code == ErrorCode.UnknownTopicOrPart) { }
        }
        consumer.Close();

        Assert.Equal(2, records.Count);
        // Every record is keyed by the instance URI, and the value is JSON whose instanceUri
        // matches it.
        Assert.All(records, r => Assert.Equal(Rows.Instance, r.Message.Key));
        // Row order survives production: the first record holds the first row's 21.5 and the
        // second holds the second row's "stopped".
        Assert.Contains("21.5", records[0].Message.Value);
        Assert.Contains("stopped", records[1].Message.Value);
        Assert.Equal(Rows.Instance, JsonDocument.Parse(records[0].Message.Value).RootElement.GetProperty("instanceUri").GetString());
    }

    [Fact]
    public async Task MQTT_rows_reach_a_subscriber_on_the_broker()
    {
        await using var broker = new MosquittoBroker();
        // The subscriber is connected and subscribed before the instance exists, so no published
        // message can arrive unseen.
        await using var subscriber = await Subscriber.ConnectAsync(broker.Port, "plant/#");

        using var client = _bridge.CreateClient();
        var test = await client.PostAsJsonAsync("/app/plugins/MQTT/test", new { Settings = new { Host = "127.0.0.1", broker.Port } });
        Assert.Contains("\"success\":true", await test.Content.ReadAsStringAsync());

        var id = await _bridge.CreateInstanceAsync("MQTT", new
        {
            Host = "127.0.0.1",
            broker.Port,
            Subscriptions = new Dictionary<string, object> { ["pump"] = Rows.Subscription(new { Topic = "plant/[subscription.name]" }) },
        });
        await _bridge.EgressAsync(id, Rows.Of((21.5, "running"), (22.0, "stopped")));

        // TakeAsync waits for exactly two messages and leaves any later ones queued.
        var messages = await subscriber.TakeAsync(2);
        Assert.All(messages, m => Assert.Equal("plant/pump", m.Topic));
        Assert.Contains("21.5", Encoding.UTF8.GetString(messages[0].Payload));
        Assert.Contains("stopped", Encoding.UTF8.GetString(messages[1].Payload));
    }

    [Fact]
    public async Task Sparkplug_B_births_then_data_and_rebirth_on_request()
    {
        await using var broker = new MosquittoBroker();
        // The filter covers the whole "plant" group, so this client also receives the NCMD it
        // publishes itself further down.
        await using var host = await Subscriber.ConnectAsync(broker.Port, "spBv1.0/plant/#");

        using var client = _bridge.CreateClient();
        var test = await client.PostAsJsonAsync("/app/plugins/Eclipse.SparkplugB/test",
            new { Settings = new { Host = "127.0.0.1", broker.Port, ClientId = "bridge-probe", GroupId = "plant", EdgeNodeId = "probe" } });
        Assert.Contains("\"success\":true", await test.Content.ReadAsStringAsync());

        var id = await _bridge.CreateInstanceAsync("Eclipse.SparkplugB", new
        {
            Host = "127.0.0.1",
            broker.Port,
            ClientId = "bridge-edge",
            GroupId = "plant",
            EdgeNodeId = "bridge",
            Subscriptions = new Dictionary<string, object> { ["pump"] = Rows.Subscription(new { DeviceId = "pump1" }) },
        });
        // The rows go out as two separate batches, so the first is carried by the device birth and
        // the second must arrive as DDATA.
        await _bridge.EgressAsync(id, Rows.Of((21.5, "running")));
        await _bridge.EgressAsync(id, Rows.Of((22.0, "stopped")));

        // Both batches yield three messages: NBIRTH, then DBIRTH carrying 21.5, then DDATA
        // carrying 22.0.
        var birth = await host.TakeAsync(3);
        Assert.Equal(["spBv1.0/plant/NBIRTH/bridge", "spBv1.0/plant/DBIRTH/bridge/pump1", "spBv1.0/plant/DDATA/bridge/pump1"],
            birth.Select(m => m.Topic));
        var payloads = birth.Select(m => Payload.Parser.ParseFrom(m.Payload)).ToArray();
        // One sequence across the node's messages, the node birth opening it at 0 with bdSeq.
        Assert.Equal([0UL, 1UL, 2UL], payloads.Select(p => p.Seq));
        Assert.Contains(payloads[0].Metrics, m => m.Name == "bdSeq");
        Assert.Contains(payloads[0].Metrics, m => m.Name == "Node Control/Rebirth" && !m.BooleanValue);
        // The device birth names every metric with its alias and first value; data uses the aliases.
        var temperature = Assert.Single(payloads[1].Metrics, m => m.DoubleValue == 21.5);
        Assert.False(string.IsNullOrEmpty(temperature.Name));
        // The data message refers to the same metric only by its alias, with the new value 22.0.
        Assert.Contains(payloads[2].Metrics, m => m.Alias == temperature.Alias && m.DoubleValue == 22.0);

        // A host application asks for a rebirth: NBIRTH (seq 0 again) and the device's DBIRTH.
        var command = new Payload { Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        // Datatype is a uint field in the protobuf payload, so the enum is cast.
        command.Metrics.Add(new Payload.Types.Metric { Name = "Node Control/Rebirth", Datatype = (uint)DataType.Boolean, BooleanValue = true });
        await host.PublishAsync("spBv1.0/plant/NCMD/bridge", command.ToByteArray());
        // Three messages are taken because the host's own NCMD comes back through its filter;
        // dropping it leaves the two births.
        var rebirth = (await host.TakeAsync(3)).Where(m => !m.Topic.Contains("/NCMD/")).ToArray();
        Assert.Equal(["spBv1.0/plant/NBIRTH/bridge", "spBv1.0/plant/DBIRTH/bridge/pump1"], rebirth.Select(m => m.Topic));
        Assert.Equal([0UL, 1UL], rebirth.Select(m => Payload.Parser.ParseFrom(m.Payload).Seq));
        // A rebirth keeps the MQTT session, so its node birth carries the same bdSeq.
        Assert.Equal(payloads[0].Metrics.Single(m => m.Name == "bdSeq").LongValue,
            Payload.Parser.ParseFrom(rebirth[0].Payload).Metrics.Single(m => m.Name == "bdSeq").LongValue);
    }
}

/// <summary>An MQTT client of the test's own that collects what arrives on a topic filter.</summary>
internal sealed class Subscriber : IAsyncDisposable
{
    /// <summary>
    /// The client is created with the Subscriber and is connected only in ConnectAsync.
    /// </summary>
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    /// <summary>
    /// The queue is concurrent because MQTTnet's receive handler enqueues while TakeAsync dequeues
    /// on the test's thread.
    /// </summary>
    private readonly ConcurrentQueue<(string Topic, byte[] Payload)> _received = new();

    public static async Task<Subscriber> ConnectAsync(int port, string filter)
    {
        var subscriber = new Subscriber();
        // The handler is attached before connecting and subscribing, so the first message after
        // the subscription is already caught.
        subscriber._client.ApplicationMessageReceivedAsync += e =>
        {
            // The payload is turned into a byte array so it outlives the handler call.
            subscriber._received.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
            return Task.CompletedTask;
        };
        await subscriber._client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        await subscriber._client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(filter).Build());
        return subscriber;
    }

    public Task PublishAsync(string topic, byte[] payload) =>
        _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build());

    /// <summary>The next <paramref name="count"/> messages, in arrival order.</summary>
    public async Task<(string Topic, byte[] Payload)[]> TakeAsync(int count)
    {
        var taken = new List<(string, byte[])>();
        await Loopback.UntilAsync(() =>
        {
            // Dequeuing stops at count, so extra messages stay queued for the next TakeAsync call.
            while (taken.Count < count && _received.TryDequeue(out var message))
                taken.Add(message);
            // The check yields an empty string once count messages are held and null before that.
            return Task.FromResult(taken.Count == count ? "" : null);
        }, $"{count} MQTT message(s)");
        return [.. taken];
    }

    public async ValueTask DisposeAsync()
    {
        // The client disconnects from the broker before it is disposed.
        await _client.DisconnectAsync();
        _client.Dispose();
    }
}
