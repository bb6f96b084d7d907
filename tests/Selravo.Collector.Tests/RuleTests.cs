/*
 * Checks the requests and inputs that the Collector must refuse, and the rules each plug-in
 * applies to what it receives. The first test sends bad edits to the API. The others run Telegraf,
 * MQTT and Sparkplug B instances, read the results from the preview, then switch each instance off
 * and wait for it to stop. They reuse PluginJobTests' static helpers for listeners, publishing and
 * payloads.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MQTTnet;
using Org.Eclipse.Tahu.Protobuf;
using static Selravo.Collector.Tests.PluginJobTests;

namespace Selravo.Collector.Tests;

[Collection(CollectorCollection.Name)]
public sealed class RuleTests(CollectorFixture fixture)
{
    private HttpClient Api => fixture.Api;

    [Fact]
    public async Task Instance_edits_that_break_the_rules_are_refused()
    {
        // This Telegraf instance is the base for the refused edits, and it is deleted at the end.
        var created = await Api.PostAsJsonAsync("/app/collectors", new { type = "Telegraf", name = "Rules" });
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();

        // No type, a type no plug-in serves, a taken name (in any case), a change of type, a blank name.
        var untyped = await Api.PostAsJsonAsync("/app/collectors", new { type = " ", name = "Untyped" });
        Assert.Equal(HttpStatusCode.BadRequest, untyped.StatusCode);
        var untypedBody = (await untyped.Content.ReadFromJsonAsync<JsonObject>())!;
        // The error body names the field at fault as well as giving a message.
        Assert.Equal("type", untypedBody["field"]!.GetValue<string>());
        // StartsWith leaves the message free to continue after the first sentence.
        Assert.StartsWith("A plugin type is required.", untypedBody["error"]!.GetValue<string>());
        var unloaded = await Api.PostAsJsonAsync("/app/collectors", new { type = "NoSuch", name = "Unloaded" });
        Assert.Equal(HttpStatusCode.BadRequest, unloaded.StatusCode);
        Assert.Equal("No loaded plugin serves type 'NoSuch'.", (await unloaded.Content.ReadFromJsonAsync<JsonObject>())!["error"]!.GetValue<string>());
        // Names compare without regard to case, so "RULES" clashes with the existing "Rules".
        Assert.Equal(HttpStatusCode.Conflict, (await Api.PostAsJsonAsync("/app/collectors", new { type = "Telegraf", name = "RULES" })).StatusCode);
        // Changing an instance's type from Telegraf to MQTT is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api.PutAsJsonAsync($"/app/collectors/{id}", new { name = "Rules", description = "", type = "MQTT" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Api.PutAsJsonAsync($"/app/collectors/{id}", new { name = " ", description = "" })).StatusCode);

        // A plug-in without examples cannot be reset; an unknown example is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api.PostAsync($"/app/collectors/{id}/settings/reset", null)).StatusCode);
        var simulator = await Api.PostAsJsonAsync("/app/collectors", new { type = "Simulator", name = "Rules sim" });
        var simulatorId = (await simulator.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        // The Simulator does have examples, so this refusal comes from the unknown example name
        // alone.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api.PostAsync($"/app/collectors/{simulatorId}/settings/reset?example=none", null)).StatusCode);

        // Unknown instances.
        Assert.Equal(HttpStatusCode.NotFound, (await Api.PatchAsJsonAsync("/app/collectors/col_ffffff/active", new { active = true })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Api.GetAsync("/app/collectors/col_ffffff/settings/schema")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Api.PostAsync("/app/collectors/col_ffffff/settings/reset", null)).StatusCode);

        // Clean-up only; the status codes of these deletes are not checked.
        await Api.DeleteAsync($"/app/collectors/{id}");
        await Api.DeleteAsync($"/app/collectors/{simulatorId}");
    }

    [Fact]
    public async Task Telegraf_listener_reads_escapes_types_and_precision_keeps_good_lines_of_a_bad_write_and_checks_its_token()
    {
        var port = Loopback.FreePort();
        // Filter is a pattern on tag names: here it drops the tag built from the field called
        // excluded.
        var id = await fixture.StartCollectorAsync("Telegraf", "Telegraf rules", new JsonObject
        {
            ["Port"] = port, ["BindAddress"] = "127.0.0.1", ["AccessToken"] = "s3cret", ["Filter"] = "excluded$",
        }, "TelegrafRules");
        using var telegraf = await TelegrafListenerAsync(port);

        // With no bearer token the write is refused outright.
        Assert.Equal(HttpStatusCode.Unauthorized, (await telegraf.PostAsync("/write", new StringContent("m v=1"))).StatusCode);
        telegraf.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "s3cret");

        var at = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        // The first line tests escapes: "my\ meas" reads as "my meas" and "north\,east" as
        // "north,east". It also carries the types 5i, t and a quoted string with escaped quotes.
        // The second line has no fields and is the bad one.
        var write = await telegraf.PostAsync("/api/v2/write?precision=ms", new StringContent(
            $"my\\ meas,site=north\\,east,host=h1 count=5i,on=t,text=\"say \\\"hi\\\"\",excluded=1 {at}\n" +
            "no fields here\n" +
            "next,host=h2 v=2.5\n"));
        Assert.Equal(HttpStatusCode.BadRequest, write.StatusCode);
        Assert.Contains("line 2", await write.Content.ReadAsStringAsync());

        // The host tag leads the name; values keep their types; the filter drops a tag.
        var preview = await fixture.PreviewUntilAsync(id, p => p.Count >= 4);
        // The parts run host, site, measurement and field: h1, north,east, my meas and count.
        Assert.Equal(["h1.north,east.my meas.count", "h1.north,east.my meas.on", "h1.north,east.my meas.text", "h2.next.v"], preview.Keys.Order());
        // 5i is kept as an integer and t as a boolean; the preview shows them as "5" and "True".
        Assert.Equal(("5", "True", "say \"hi\"", "2.5"), (Last(preview, "h1.north,east.my meas.count"), Last(preview, "h1.north,east.my meas.on"),
            Last(preview, "h1.north,east.my meas.text"), Last(preview, "h2.next.v")));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(at).UtcDateTime, preview["h1.north,east.my meas.count"]["lastTimestamp"]!.GetValue<DateTime>().ToUniversalTime());
        Assert.Equal("north,east", preview["h1.north,east.my meas.count"]["fields"]!["site"]!.GetValue<string>());
        // A line without a timestamp takes the time it was received.
        Assert.True(preview["h2.next.v"]["lastTimestamp"]!.GetValue<DateTime>().ToUniversalTime() > DateTime.UtcNow.AddMinutes(-1));

        await Deactivate(id);
    }

    [Fact]
    public async Task MQTT_simple_payloads_keep_their_type_and_tag_names_lose_ignored_parts_and_filtered_tags()
    {
        // The delimiter turns rules/a/flag into rules.a.flag, and the ignored part then leaves
        // a.flag. The tag from rules/b/secret ends in secret, so the filter drops it.
        var settings = JsonNode.Parse($$"""
            {"Host":"127.0.0.1","Port":{{fixture.Broker.Port}},"Subscriptions":[
              {"Topics":["rules/#"],"Type":"Simple","TagnameDelimiter":".","IgnoreParts":["rules."],"Filter":"secret$"}]}
            """)!;
        var id = await fixture.StartCollectorAsync("MQTT", "MQTT rules", settings, "MqttRules");
        using (var publisher = await fixture.Broker.ClientAsync())
        {
            await Publish(publisher, "rules/a/flag", "true");
            await Publish(publisher, "rules/a/nan", "NaN");
            await Publish(publisher, "rules/a/text", "hello");
            await Publish(publisher, "rules/b/secret", "1");
        }

        var preview = await fixture.PreviewUntilAsync(id, p => p.Count >= 3);
        Assert.Equal(["a.flag", "a.nan", "a.text"], preview.Keys.Order());
        // dataType carries the .NET type name, so the text "true" is stored as a boolean.
        Assert.Equal(("System.Boolean", "True"), (preview["a.flag"]["dataType"]!.GetValue<string>(), Last(preview, "a.flag")));
        Assert.Equal(("System.String", "hello"), (preview["a.text"]["dataType"]!.GetValue<string>(), Last(preview, "a.text")));
        // Not a number is kept as no value of bad quality.
        var nan = await Api.GetFromJsonAsync<JsonObject>($"/app/collectors/{id}/preview/tags/a.nan");
        var entry = nan!["entries"]![0]!;
        // The NaN entry must have no value and a quality of 0.
        Assert.Equal((null, 0), (entry["value"]?.GetValue<string>(), entry["quality"]!.GetValue<int>()));

        await Deactivate(id);
    }

    [Fact]
    public async Task Sparkplug_data_before_a_birth_or_after_a_sequence_gap_asks_the_node_for_a_rebirth()
    {
        // The reorder timeout is 0 and housekeeping metrics are turned off; the last assertion
        // checks the latter.
        var settings = JsonNode.Parse($$"""
            {"Host":"127.0.0.1","Port":{{fixture.Broker.Port}},"Subscriptions":[{"Topics":["spBv1.0/Gap/#"],
              "ReorderTimeoutMilliseconds":0,"RebirthTimeoutSeconds":60,"IncludeHousekeepingMetrics":false}]}
            """)!;
        var id = await fixture.StartCollectorAsync("SparkplugB", "Sparkplug rules", settings, "SparkplugRules");
        using var edge = await fixture.Broker.ClientAsync();
        // The MQTT client's handler and the test's polls both touch this list, so every access
        // takes the lock.
        var rebirths = new List<string>();
        edge.ApplicationMessageReceivedAsync += e =>
        {
            // Each node command on the subscribed topics is parsed, and only one with a true Node
            // Control/Rebirth metric is counted.
            var command = Org.Eclipse.Tahu.Protobuf.Payload.Parser.ParseFrom(e.ApplicationMessage.Payload);
            if (command.Metrics.Any(m => m.Name == "Node Control/Rebirth" && m.BooleanValue))
                lock (rebirths) rebirths.Add(e.ApplicationMessage.Topic);
            return Task.CompletedTask;
        };
        await edge.SubscribeAsync("spBv1.0/Gap/NCMD/#");
        var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Data from a node whose birth was missed.
        await Poll.UntilAsync(async () =>
        {
            // No birth was ever sent for Unborn. Plain publishes are not retained, so the data is
            // sent again until the rebirth request appears.
            await Publish(edge, "spBv1.0/Gap/NDATA/Unborn", Payload(4, now, Metric("Level", DataType.Double, m => m.DoubleValue = 1)));
            lock (rebirths) return rebirths.Contains("spBv1.0/Gap/NCMD/Unborn");
        }, 20, "a rebirth request to the unborn node");

        // A born node skips sequence numbers 1 to 4: its data is kept, and it is asked to rebirth.
        var birth = Payload(0, now, Metric("bdSeq", DataType.Uint64, m => m.LongValue = 0),
            Metric("Level", DataType.Double, m => m.DoubleValue = 1, alias: 7));
        await fixture.PreviewUntilAsync(id, preview =>
        {
            _ = Publish(edge, "spBv1.0/Gap/NBIRTH/Born", birth);
            return preview.ContainsKey("Gap/Born/Level");
        });
        // The birth had sequence 0, so sequence 5 skips 1 to 4.
        await Publish(edge, "spBv1.0/Gap/NDATA/Born", Payload(5, now + 1000, Metric(null, DataType.Unknown, m => m.DoubleValue = 2, alias: 7)));
        await Poll.UntilAsync(() => { lock (rebirths) return Task.FromResult(rebirths.Contains("spBv1.0/Gap/NCMD/Born")); }, 10, "a rebirth request after the gap");
        // The data that arrived after the gap must still show in the preview as "2".
        var preview = await fixture.PreviewUntilAsync(id, p => Last(p, "Gap/Born/Level") == "2");

        // Housekeeping metrics are left out when asked.
        Assert.DoesNotContain("Gap/Born/bdSeq", preview.Keys);
        await Deactivate(id);
    }

    /// <summary>
    /// A tag that is not in the preview yet gives null instead of throwing, so this can sit inside
    /// a polling predicate.
    /// </summary>
    private static string? Last(Dictionary<string, JsonObject> preview, string tag) =>
        preview.TryGetValue(tag, out var entry) ? entry["lastValue"]?.GetValue<string>() : null;

    /// <summary>
    /// Each plug-in test ends here, so its instance is switched off and stopped before the next
    /// test.
    /// </summary>
    private async Task Deactivate(string id)
    {
        (await Api.PatchAsJsonAsync($"/app/collectors/{id}/active", new { active = false })).EnsureSuccessStatusCode();
        await fixture.StoppedAsync(id);
    }
}
