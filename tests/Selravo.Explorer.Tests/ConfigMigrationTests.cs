using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selravo.Explorer.Tests;

/// <summary>Config files an older version wrote, migrated as the Program loads them.</summary>
public sealed class ConfigMigrationTests(LegacyConfigExplorerHost host) : IClassFixture<LegacyConfigExplorerHost>
{
    private readonly HttpClient _client = host.CreateClient();

    [Fact]
    public async Task Legacy_sources_and_folders_files_are_migrated_on_load_and_written_back()
    {
        var sources = await _client.GetFromJsonAsync<JsonArray>("/app/sources");
        var source = Assert.Single(sources!)!;
        Assert.Equal(("Plant historian", ExplorerJobTests.HistorianType), (source["n"]!.GetValue<string>(), source["t"]!.GetValue<string>()));
        var details = (await _client.GetFromJsonAsync<JsonObject>($"/app/sources/{source["i"]}"))!["d"]!;
        Assert.Equal(LegacyConfigExplorerHost.LegacyPort, details["Port"]!.GetValue<int>());
        Assert.Equal("Off", details["Auth"]!["Mode"]!.GetValue<string>());

        var folders = await _client.GetFromJsonAsync<JsonArray>("/app/folders");
        var area = folders!.Single(f => f!["name"]!.GetValue<string>() == "Area")!;
        var line = folders!.Single(f => f!["name"]!.GetValue<string>() == "Line")!;
        Assert.Null(area["parentId"]);
        Assert.Equal(area["id"]!.GetValue<string>(), line["parentId"]!.GetValue<string>());

        // Both files now carry the current version and their records keyed by id.
        foreach (var (file, records) in new[] { ("sources.config", "sources"), ("folders.config", "folders") })
        {
            var written = JsonNode.Parse(File.ReadAllText(host.ConfigFile(file)))!.AsObject();
            Assert.StartsWith("2.", written["version"]!.GetValue<string>());
            Assert.IsType<JsonObject>(written[records]);
        }
    }
}

/// <summary>A config file that cannot be migrated is left as it is, and edits that would overwrite it are refused.</summary>
public sealed class UnreadableConfigTests(UnreadableTrendsExplorerHost host) : IClassFixture<UnreadableTrendsExplorerHost>
{
    private readonly HttpClient _client = host.CreateClient();

    [Fact]
    public async Task An_unmigratable_trends_file_is_kept_and_trend_edits_are_refused()
    {
        var folder = await _client.PostAsJsonAsync("/app/folders", new { path = "Kept" });
        Assert.Equal(System.Net.HttpStatusCode.Created, folder.StatusCode);
        var folderId = (await folder.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();

        var add = await _client.PostAsJsonAsync("/app/visuals", Trends.Visual("New", folderId, "src", "D", "X"));
        Assert.False(add.IsSuccessStatusCode);
        Assert.Contains("trends.config could not be read at startup", await add.Content.ReadAsStringAsync());
        // The folder the trend would have sat in cannot be deleted either: its trends are unknown.
        Assert.False((await _client.DeleteAsync($"/app/folders/{folderId}")).IsSuccessStatusCode);

        Assert.Equal(UnreadableTrendsExplorerHost.Text, File.ReadAllText(host.ConfigFile("trends.config")));
    }
}
