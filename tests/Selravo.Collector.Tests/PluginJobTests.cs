/*
 * Runs one instance of each plug-in type against real inputs and checks what reaches the Historian
 * or the preview. Telegraf gets line protocol over HTTP. MQTT and Sparkplug B get messages
 * published to the fixture's Mosquitto broker by a client of the test's own. The static helpers at
 * the end build the listener client, MQTT publishes and Sparkplug protobuf payloads, and RuleTests
 * reuses them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Google.Protobuf;
using MQTTnet;
using Org.Eclipse.Tahu.Protobuf;

namespace Selravo.Collector.Tests;

[Collection(CollectorCollection.Name)]
public sealed class PluginJobTests(CollectorFixture fixture)
{
    [Fact]
    public async Task Telegraf_line_protocol_posted_to_the_listener_arrives_in_the_Historian_as_tags_with_their_fields()
    {
        // The free port goes into the instance's settings, and the plug-in opens its own listener
        // on it.
        var port = Loopback.FreePort();
        await fixture.StartCollectorAsync("Telegraf", "Telegraf",
            new JsonObject { ["Port"] = port, ["BindAddress"] = "127.0.0.1", ["UseMeasurementAsField"] = true }, "TelegrafJob");
        using var telegraf = await TelegrafListenerAsync(port);

        // The timestamp is in whole seconds to match precision=s, so the stored timestamp can be
        // compared exactly.
        var at = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
        var write = await telegraf.PostAsync("/write?precision=s",
            new StringContent($"cpu,host=server01,cpu=cpu0 usage_idle=98.2,usage_user=1.5 {at}\n"));
        Assert.Equal(HttpStatusCode.NoContent, write.StatusCode);

        // The tag name is built from the host tag, the cpu tag, the measurement and the field:
        // server01, cpu0, cpu and usage_idle.
        var idle = await fixture.HistorianDataUntilAsync("TelegrafJob", "server01.cpu0.cpu.usage_idle", v => v.Count > 0);
        Assert.Equal((98.2, DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime), (Convert.ToDouble(idle.Single().Value), idle.Single().Timestamp));
        await fixture.HistorianDataUntilAsync("TelegrafJob", "server01.cpu0.cpu.usage_user", v => v.Count > 0);
        var tag = await fixture.HistorianTagAsync("TelegrafJob", "server01.cpu0.cpu.usage_idle");
        // The measurement appears among the fields because UseMeasurementAsField is set.
        Assert.Equal(new Dictionary<string, string> { ["host"] = "server01", ["cpu"] = "cpu0", ["measurement"] = "cpu" },
            tag.Fields!.ToDictionary(f => f.Key, f => f.Value));
    }

    [Fact]
    public async Task MQTT_simple_and_JSON_payloads_from_Mosquitto_arrive_in_the_Historian()
    {
        // With `$$$` the JSON's single and double braces stay literal, and only `{{{ }}}`
        // interpolates the broker port.
        var settings = JsonNode.Parse($$$"""
            {"Host":"127.0.0.1","Port":{{{fixture.Broker.Port}}},"Subscriptions":[
              {"Topics":["plant/+/temp"],"Type":"Simple","TopicDefinition":"site/line/measure","Fields":{"Line":"[Topic:line]"}},
              {"Topics":["json/simple/#"],"Type":"JsonSimple","TimestampFields":["ts"],"TimestampType":"UNIXSeconds"},
              {"Topics":["json/struct/#"],"Type":"JsonStructured","TagnameIncludesTopic":false,"TagnameFields":["name"],
               "ValueField":"value","QualityField":"q","TimestampFields":["t"],"TimestampType":"UNIXMilliseconds"}]}
            """)!;
        await fixture.StartCollectorAsync("MQTT", "MQTT", settings, "MqttJob");

        // Retained, so that the plug-in gets them whenever its subscription lands.
        var at = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
        using (var publisher = await fixture.Broker.ClientAsync())
        {
            // With TopicDefinition site/line/measure, the second topic part of plant/line1/temp
            // fills the Line field as "line1".
            await Publish(publisher, "plant/line1/temp", "21.5");
            // The nested a.b and the text s each become a tag, and ts supplies the timestamp in
            // seconds.
            await Publish(publisher, "json/simple/dev1", $$"""{"a":{"b":3},"s":"on","ts":{{at}}}""");
            // `at * 1000` gives the same instant in the milliseconds that UNIXMilliseconds
            // expects.
            await Publish(publisher, "json/struct/dev2", $$"""{"name":"Flow","value":12.5,"q":64,"t":{{at * 1000}}}""");
        }

        // A Simple subscription names the tag after the topic itself.
        var temp = await fixture.HistorianDataUntilAsync("MqttJob", "plant/line1/temp", v => v.Count > 0);
        Assert.Equal(21.5, Convert.ToDouble(temp.Single().Value));
        Assert.Equal("line1", (await fixture.HistorianTagAsync("MqttJob", "plant/line1/temp")).Fields!["Line"]);

        var time = DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime;
        // The nested path is appended to the topic with slashes, so a.b under json/simple/dev1
        // becomes json/simple/dev1/a/b.
        var nested = await fixture.HistorianDataUntilAsync("MqttJob", "json/simple/dev1/a/b", v => v.Count > 0);
        Assert.Equal((3.0, time), (Convert.ToDouble(nested.Single().Value), nested.Single().Timestamp));
        var text = await fixture.HistorianDataUntilAsync("MqttJob", "json/simple/dev1/s", v => v.Count > 0);
        Assert.Equal("on", text.Single().Value?.ToString());

        // TagnameIncludesTopic is false, so the name is only the value of the name field.
        var flow = await fixture.HistorianDataUntilAsync("MqttJob", "Flow", v => v.Count > 0);
        // q is read as the quality, so it is compared as a byte.
        Assert.Equal((12.5, (byte)64, time), (Convert.ToDouble(flow.Single().Value), flow.Single().Quality, flow.Single().Timestamp));
    }

    [Fact]
    public async Task An_MQTT_tag_whose_name_holds_slashes_is_read_back_from_the_preview_by_its_name()
    {
        var settings = JsonNode.Parse($$"""
            {"Host":"127.0.0.1","Port":{{fixture.Broker.Port}},"Subscriptions":[{"Topics":["preview/#"],"Type":"Simple"}]}
            """)!;
        var id = await fixture.StartCollectorAsync("MQTT", "MQTT preview", settings, "MqttPreview");
        using (var publisher = await fixture.Broker.ClientAsync())
            await Publish(publisher, "preview/line1/temp", "21.5");

        await fixture.PreviewUntilAsync(id, p => p.ContainsKey("preview/line1/temp"));
        // Escaping turns the slashes into %2F, so the whole tag name travels as one path segment.
        var tag = await fixture.Api.GetFromJsonAsync<JsonObject>($"/app/collectors/{id}/preview/tags/{Uri.EscapeDataString("preview/line1/temp")}");
        Assert.Equal(("preview/line1/temp", "21.5"), (tag!["name"]!.GetValue<string>(), tag["entries"]![0]!["value"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Sparkplug_B_births_and_data_from_an_edge_node_arrive_in_the_Historian()
    {
        var settings = JsonNode.Parse($$"""
            {"Host":"127.0.0.1","Port":{{fixture.Broker.Port}},"Subscriptions":[{"Topics":["spBv1.0/Plant/#"]}]}
            """)!;
        var id = await fixture.StartCollectorAsync("SparkplugB", "Sparkplug", settings, "SparkplugJob");
        using var edge = await fixture.Broker.ClientAsync();
        // Sparkplug timestamps are unsigned milliseconds; here they start two minutes in the past.
        var t0 = (ulong)DateTimeOffset.UtcNow.AddMinutes(-2).ToUnixTimeMilliseconds();

        // The node's birth defines its metrics and their aliases; it is sent until the plug-in has subscribed.
        var birth = Payload(0, t0, Metric("bdSeq", DataType.Uint64, m => m.LongValue = 0),
            Metric("Temperature", DataType.Double, m => m.DoubleValue = 20.5, alias: 1));
        await fixture.PreviewUntilAsync(id, preview =>
        {
            // The protobuf publish sets no retain flag, so a birth sent before the plug-in
            // subscribed is lost. It is therefore sent again on every poll, without being awaited.
            _ = Publish(edge, "spBv1.0/Plant/NBIRTH/Edge1", birth);
            return preview.ContainsKey("Plant/Edge1/Temperature");
        });

        // Data by alias, then a device's birth and data, in sequence.
        await Publish(edge, "spBv1.0/Plant/NDATA/Edge1", Payload(1, t0 + 1000, Metric(null, DataType.Unknown, m => m.DoubleValue = 21.5, alias: 1)));
        // A device birth under Edge1 gives Pump1's Speed alias 2, which the DDATA after it uses.
        await Publish(edge, "spBv1.0/Plant/DBIRTH/Edge1/Pump1", Payload(2, t0 + 2000, Metric("Speed", DataType.Int32, m => m.IntValue = 1500, alias: 2)));
        await Publish(edge, "spBv1.0/Plant/DDATA/Edge1/Pump1", Payload(3, t0 + 3000, Metric(null, DataType.Unknown, m => m.IntValue = 1600, alias: 2)));

        // The birth value 20.5 must come before the data value 21.5.
        var temperature = await fixture.HistorianDataUntilAsync("SparkplugJob", "Plant/Edge1/Temperature", v => v.Count >= 2);
        Assert.Equal([20.5, 21.5], temperature.Select(v => Convert.ToDouble(v.Value)));
        var speed = await fixture.HistorianDataUntilAsync("SparkplugJob", "Plant/Edge1/Pump1/Speed", v => v.Count >= 2);
        Assert.Equal([1500.0, 1600.0], speed.Select(v => Convert.ToDouble(v.Value)));
        // The last Speed reading keeps the DDATA payload's timestamp, t0 + 3000 ms.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds((long)t0 + 3000).UtcDateTime, speed[^1].Timestamp);
    }

    internal static async Task<HttpClient> TelegrafListenerAsync(int port)
    {
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        await Poll.UntilAsync(async () =>
        {
            // Until the listener is bound, the request throws HttpRequestException, which counts
            // as not ready yet.
            try { return (await http.GetAsync("/ping")).StatusCode == HttpStatusCode.NoContent; }
            catch (HttpRequestException) { return false; }
        }, 15, "the Telegraf listener");
        return http;
    }

    /// <summary>
    /// Text payloads are retained, so a subscription that arrives later still receives the last
    /// value on each topic.
    /// </summary>
    internal static Task Publish(IMqttClient client, string topic, string payload) =>
        client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(Encoding.UTF8.GetBytes(payload)).WithRetainFlag().Build());

    internal static Task Publish(IMqttClient client, string topic, Payload payload) =>
        client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload.ToByteArray()).Build());

    internal static Payload Payload(ulong seq, ulong timestamp, params Payload.Types.Metric[] metrics)
    {
        var payload = new Payload { Seq = seq, Timestamp = timestamp };
        payload.Metrics.Add(metrics);
        return payload;
    }

    /// <summary>
    /// The name and the alias are set only when given, so an alias-only metric can be built. The
    /// callback fills in whichever typed value field the data type needs.
    /// </summary>
    internal static Payload.Types.Metric Metric(string? name, DataType type, Action<Payload.Types.Metric> value, ulong? alias = null)
    {
        var metric = new Payload.Types.Metric { Datatype = (uint)type };
        if (name is not null) metric.Name = name;
        if (alias is { } a) metric.Alias = a;
        value(metric);
        return metric;
    }
}
