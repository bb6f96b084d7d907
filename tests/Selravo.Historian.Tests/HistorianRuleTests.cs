/*
 * Tests rules the Historian applies, most of them against the shared HistorianHost. They cover the
 * MQTT-style wildcard matcher taken from the host's services, configuration validation of a
 * misspelt setting, how written points are sorted into accepted, clock-skewed, past-purge and
 * too-late, and how query windows are resolved from relative, unix and ISO bounds. Writes go to
 * the tag Level, and the Counts and Window helpers unpack the short-keyed responses.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Host;

namespace Selravo.Historian.Tests;

public sealed class HistorianRuleTests(HistorianHost host) : IClassFixture<HistorianHost>
{
    private readonly HttpClient _client = host.CreateClient();

    /// <summary>
    /// The cases show the rules: matching ignores case, + takes exactly one non-empty segment, #
    /// takes zero or more whole segments (Plant matches, Plantation does not), and dot and ]
    /// separate segments just as slash does.
    /// </summary>
    [Theory]
    [InlineData("Plant/+/Temp", "Plant/Line1/Temp", true)]
    [InlineData("Plant/+/Temp", "plant/LINE1/temp", true)]
    [InlineData("Plant/+/Temp", "Plant/Line1/Sub/Temp", false)]
    [InlineData("Plant/+/Temp", "Plant//Temp", false)]
    [InlineData("Plant/#", "Plant", true)]
    [InlineData("Plant/#", "Plant/Line1/Temp", true)]
    [InlineData("Plant/#", "Plantation/Temp", false)]
    [InlineData("Line1.+", "Line1.Temp", true)]
    [InlineData("Line1.+", "Line1.Temp.PV", false)]
    [InlineData("Line1.#", "Line1", true)]
    [InlineData("Area]#", "Area", true)]
    [InlineData("Area]#", "Area]Tank]Level", true)]
    [InlineData("Area]+", "Area]Tank]Level", false)]
    [InlineData("#", "Any/Tag.At]All", true)]
    public void Wildcards_match_mqtt_style_across_slash_dot_and_bracket_segments(string pattern, string tag, bool matches)
    {
        // The matcher comes from the host's service provider, the same registration the server
        // resolves.
        var matcher = host.Services.GetRequiredService<IWildcardMatcher>();

        // Every pattern in the data holds + or #, so each one counts as a wildcard.
        Assert.True(matcher.IsWildcardPattern(pattern));
        Assert.Equal(matches, matcher.MatchesPattern(tag, pattern));
    }

    [Fact]
    public async Task A_misspelt_setting_is_reported_at_start_with_the_name_it_resembles()
    {
        // A separate host whose configuration misspells a Kestrel limit; findings are gathered
        // when it starts, before any request.
        await using var misspelt = new MisspeltLimitHistorianHost();

        var findings = misspelt.Services.GetRequiredService<ConfigurationValidationReport>().Findings;
        Assert.Contains(findings, f => f.Key == "Kestrel:Limits:MaxConcurentConnections" && f.Message.EndsWith("Did you mean MaxConcurrentConnections?"));
    }

    [Fact]
    public void Only_a_single_trailing_hash_makes_a_valid_wildcard()
    {
        var matcher = host.Services.GetRequiredService<IWildcardMatcher>();

        Assert.True(matcher.IsValidWildcardPattern("a/+/b/#"));
        // # must be the last segment and must stand alone: a/#/b and a/## both fail, and a blank
        // pattern is invalid too.
        Assert.False(matcher.IsValidWildcardPattern("a/#/b"));
        Assert.False(matcher.IsValidWildcardPattern("a/##"));
        Assert.False(matcher.IsValidWildcardPattern(" "));
        Assert.False(matcher.IsWildcardPattern("Plain.Tag"));
    }

    [Fact]
    public async Task Late_points_are_kept_and_skewed_too_old_and_purged_ones_are_dropped()
    {
        // The Historian makes its datasets with no clock-skew tolerance; this one takes 100 ms.
        await _client.PostAsJsonAsync("/api/datasets", new { n = "Late", ldt = 100, lda = 30 });
        // One minute back; this first point sets the latest time the later points are compared
        // with.
        var last = DateTime.UtcNow.AddMinutes(-1);
        var first = await Write("Late", new { t = last, v = 1.0, q = 192 });
        Assert.Equal(1, first["a"]!.GetValue<int>());

        var late = await Write("Late",
            new { t = last.AddMilliseconds(-50), v = 2.0, q = 192 },  // within the 100 ms tolerance: clock skew
            new { t = last.AddMinutes(-10), v = 3.0, q = 192 },       // genuinely late: kept, marked
            new { t = last.AddDays(-40), v = 4.0, q = 192 });         // older than the 30-day late data age
        // Only the ten-minute-late point is accepted. The one 50 ms earlier is counted in cs, and
        // the one 40 days back in lda, because 40 days exceeds lda=30.
        Assert.Equal((1, 1, 0, 1), Counts(late));

        // (The late point is merged into its block by the block writer every 30 s, too slow to read back here.)

        // With a purge age of one day, a point two days old lies past the purge point.
        await _client.PostAsJsonAsync("/api/datasets/Late", new { n = "Late", pa = 1 });
        // The update sets only pa, and omitted fields keep their values, so ldt and lda stay 100
        // and 30; the two-day-old point is past the one-day purge point and counts in pp alone.
        var purged = await Write("Late", new { t = last.AddDays(-2), v = 5.0, q = 192 });
        Assert.Equal((0, 0, 1, 0), Counts(purged));
    }

    [Fact]
    public async Task Windows_are_resolved_from_relative_unix_and_iso_bounds()
    {
        await Write("Windows", new { t = DateTime.UtcNow.AddMinutes(-1), v = 1.0, q = 192 });
        // The hour start is taken before and after the request, and Contains accepts either window
        // in case the local hour rolls over during the call.
        var before = StartOfLocalHour();
        var clamped = await Window("relativeStart=h-2h&relativeEnd=h");
        Assert.Contains(clamped, new[] { (before.AddHours(-2), before), (StartOfLocalHour().AddHours(-2), StartOfLocalHour()) });

        var moving = await Window("relativeStart=-90m");
        // Only a start is given and the span is still 90 minutes, so the end defaults to about
        // now; one second of slack covers the request time.
        Assert.InRange(moving.End - moving.Start, TimeSpan.FromMinutes(90) - TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(90) + TimeSpan.FromSeconds(1));

        // Fractional unix seconds are kept: .25 becomes 250 ms in the start, and the end, 3600 s
        // later, lands exactly one hour on.
        var unix = await Window("unixStart=1700000000.25&unixEnd=1700003600");
        Assert.Equal((new DateTime(2023, 11, 14, 22, 13, 20, 250, DateTimeKind.Utc), new DateTime(2023, 11, 14, 23, 13, 20, DateTimeKind.Utc)), unix);

        // ISO wins over relative for the same bound.
        var iso = await Window("start=2024-01-02T03:04:05Z&relativeStart=-1h&end=2024-01-02T04:04:05Z");
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), iso.Start);

        // A start one hour ahead falls after the default end of now, so the window is backwards
        // and refused with 400.
        var backwards = await _client.GetAsync("/api/datasets/Windows/data?tagname=Level&relativeStart=1h");
        Assert.Equal(HttpStatusCode.BadRequest, backwards.StatusCode);
        // The flat data route needs a tagname; without it the request is refused with 400.
        var noTag = await _client.GetAsync("/api/datasets/Windows/data?relativeStart=-1h");
        Assert.Equal(HttpStatusCode.BadRequest, noTag.StatusCode);
    }

    /// <summary>
    /// Truncates local time to the hour and converts to UTC, the instant the h bound is expected to
    /// resolve to.
    /// </summary>
    private static DateTime StartOfLocalHour()
    {
        var now = DateTime.Now;
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local).ToUniversalTime();
    }

    private async Task<JsonObject> Write(string dataset, params object[] points)
    {
        var response = await _client.PostAsJsonAsync($"/api/datasets/{dataset}/data", new Dictionary<string, object[]> { ["Level"] = points });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>
    /// Maps the response's a and r.cs, r.pp and r.lda counts to named fields, in the order the
    /// tests compare them.
    /// </summary>
    private static (int Accepted, int ClockSkew, int PastPurge, int PastLateAge) Counts(JsonObject result) =>
        (result["a"]!.GetValue<int>(), result["r"]!["cs"]!.GetValue<int>(), result["r"]!["pp"]!.GetValue<int>(), result["r"]!["lda"]!.GetValue<int>());

    private async Task<(DateTime Start, DateTime End)> Window(string query)
    {
        var response = await _client.GetFromJsonAsync<JsonObject>($"/api/datasets/Windows/data?tagname=Level&{query}");
        // Both bounds are converted to UTC so comparisons do not depend on the offset the response
        // carries.
        return (response!["s"]!.GetValue<DateTime>().ToUniversalTime(), response["e"]!.GetValue<DateTime>().ToUniversalTime());
    }
}
