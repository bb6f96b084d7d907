/*
 * Drives the Explorer's HTTP endpoints through one client to check the rules that its folder tree,
 * trend visuals, sources and data and stats queries enforce. Each test builds what it needs
 * through those same endpoints, and folder names differ between tests because the host is one
 * class fixture shared by every test in the class. AddFolderAsync creates folders by path and
 * insists on 201, and Id reads a node's id. AssertRefusedAsync checks a refusal by the text of its
 * reason rather than by its status. Request-validation failures are checked as 422 with the
 * offending field among the errors' keys, and unknown ids are checked as 404.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selravo.Explorer.Tests;

/// <summary>The rules the Explorer's folder, trend and source jobs rest on, through its own Program.</summary>
public sealed class ExplorerRuleTests(ExplorerHost host) : IClassFixture<ExplorerHost>
{
    /// <summary>
    /// One client serves the whole class, so folders and visuals that one test creates are still
    /// present in the next.
    /// </summary>
    private readonly HttpClient _client = host.CreateClient();

    /// <summary>
    /// Posts a slash-separated path and requires 201. The body is the folder for the last segment,
    /// with its id and parentId, so callers can compare where each segment landed.
    /// </summary>
    private async Task<JsonObject> AddFolderAsync(string path)
    {
        var response = await _client.PostAsJsonAsync("/app/folders", new { path });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private static string Id(JsonObject node) => node["id"]!.GetValue<string>();

    /// <summary>
    /// A refusal of the store's own rules, its reason in the answer. Its status is left open here:
    /// Error.EntityInvalidData/EntityAlreadyExists carry ErrorType.Invalid, which 052's
    /// ToHttpResult answers with 500 (reported, not mended here).
    /// </summary>
    private static async Task AssertRefusedAsync(HttpResponseMessage response, string reason)
    {
        Assert.False(response.IsSuccessStatusCode);
        var body = await response.Content.ReadAsStringAsync();
        // Only failure is required, not a particular status. The reason must appear in the raw
        // body, and that body is passed as the message so a mismatch shows what came back.
        Assert.True(body.Contains(reason), body);
    }

    [Fact]
    public async Task Folder_paths_reuse_existing_segments_and_the_tree_refuses_bad_names_cycles_duplicates_and_non_empty_deletes()
    {
        // The parent of A is the Rules folder made on the way down, and its id becomes root for
        // every check below.
        var a = await AddFolderAsync("Rules/A");
        var b = await AddFolderAsync(" rules / B ");
        var root = a["parentId"]!.GetValue<string>();
        // Segments match case-insensitively and trimmed: both leaves hang under the one root.
        Assert.Equal(root, b["parentId"]!.GetValue<string>());
        // Adding a path that already exists still answers 201, but with the same folder rather
        // than a new one.
        Assert.Equal(Id(a), Id(await AddFolderAsync("Rules/A")));
        // Deep is A's child, so it serves as A's descendant for the cycle check below and keeps A
        // non-empty for the refused delete.
        var deep = await AddFolderAsync("Rules/A/Deep");

        // A path of only a slash and blanks has no segment once trimmed. It fails request
        // validation with 422 rather than being refused by the store.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await _client.PostAsJsonAsync("/app/folders", new { path = " / " })).StatusCode);
        // A dot inside a segment is refused by the store, and its reason names the offending
        // segment.
        await AssertRefusedAsync(await _client.PostAsJsonAsync("/app/folders", new { path = "Rules/Bad.Name" }), "Bad.Name");

        // The PUT carries both name and parentId, so one request both renames and moves a folder.
        Task<HttpResponseMessage> Move(JsonObject folder, string name, string? parentId) =>
            _client.PutAsJsonAsync($"/app/folders/{Id(folder)}", new { name, parentId });
        // A folder placed under itself, and then under its own child, would each form a cycle, and
        // both refusals name the moved folder's id.
        await AssertRefusedAsync(await Move(a, "A", Id(a)), Id(a));
        await AssertRefusedAsync(await Move(a, "A", Id(deep)), Id(a));
        // A parent id that names no folder fails request validation with 422, and ParentId appears
        // among the errors' keys.
        var orphan = await Move(a, "A", "no-such-folder");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, orphan.StatusCode);
        Assert.Contains("ParentId", (await orphan.Content.ReadFromJsonAsync<JsonObject>())!["errors"]!.AsObject().Select(e => e.Key));
        // B was saved as "B", so refusing "b" under the same root shows that sibling names clash
        // regardless of case.
        await AssertRefusedAsync(await Move(a, "b", root), "already exists");
        // Updating an id that does not exist gives 404, even when the body is valid.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PutAsJsonAsync("/app/folders/no-such-folder", new { name = "X", parentId = (string?)null })).StatusCode);
        // The refused "Rules/Bad.Name" left nothing behind in the folder listing.
        Assert.DoesNotContain("Bad.Name", await _client.GetStringAsync("/app/folders"));
        // After every refused move, A still hangs under root.
        Assert.Equal(root, (await _client.GetFromJsonAsync<JsonObject>($"/app/folders/{Id(a)}"))!["parentId"]!.GetValue<string>());

        // A still holds Deep, so deleting A is refused with 409 rather than removing the subtree.
        Assert.Equal(HttpStatusCode.Conflict, (await _client.DeleteAsync($"/app/folders/{Id(a)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.DeleteAsync("/app/folders/no-such-folder")).StatusCode);

        // Moving to the root is allowed; the folders stay as they were moved.
        Assert.Equal(HttpStatusCode.OK, (await Move(deep, "Deep", null)).StatusCode);
        // A root folder's parentId comes back null or absent, and the JsonObject indexer yields
        // null in both cases.
        Assert.Null((await _client.GetFromJsonAsync<JsonObject>($"/app/folders/{Id(deep)}"))!["parentId"]);
    }

    [Fact]
    public async Task A_trend_needs_an_existing_folder_and_a_name_unique_in_its_folder()
    {
        // Two folders, so the same trend name can be tried in each of them.
        var folder = Id(await AddFolderAsync("Trend rules"));
        var other = Id(await AddFolderAsync("Trend rules 2"));

        // A folderId that names no folder is refused, with a reason that mentions Visual.
        await AssertRefusedAsync(await _client.PostAsJsonAsync("/app/visuals", Trends.Visual("T", "no-such-folder", "src", "D", "X")), "Visual");

        // The visual is saved even though "src" names no source: only its folder and name are
        // checked on save.
        var first = await _client.PostAsJsonAsync("/app/visuals", Trends.Visual("Same name", folder, "src", "D", "X"));
        Assert.Equal(HttpStatusCode.Created, first.StatusCode);
        await AssertRefusedAsync(await _client.PostAsJsonAsync("/app/visuals", Trends.Visual("Same name", folder, "src", "D", "X")), "already exists");
        // The same name in another folder is another trend.
        var second = await _client.PostAsJsonAsync("/app/visuals", Trends.Visual("Same name", other, "src", "D", "X"));
        Assert.Equal(HttpStatusCode.Created, second.StatusCode);

        // Moving the second into the first's folder would make the pair; renaming keeps it apart.
        var secondId = await second.Content.ReadFromJsonAsync<string>();
        // An update that would give the second visual the first one's name and folder is refused
        // just as a duplicate create is.
        await AssertRefusedAsync(await _client.PutAsJsonAsync($"/app/visuals/{secondId}", Trends.Visual("Same name", folder, "src", "D", "X")), "already exists");
        Assert.Equal(HttpStatusCode.OK,
            (await _client.PutAsJsonAsync($"/app/visuals/{secondId}", Trends.Visual("Other name", folder, "src", "D", "X"))).StatusCode);
        // An unknown visual id gives 404 on both update and delete.
        Assert.Equal(HttpStatusCode.NotFound,
            (await _client.PutAsJsonAsync("/app/visuals/no-such-visual", Trends.Visual("X", folder, "src", "D", "X"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.DeleteAsync("/app/visuals/no-such-visual")).StatusCode);
    }

    [Fact]
    public async Task A_sources_type_is_fixed_its_name_required_and_an_unknown_source_is_not_found()
    {
        // The details point at a free loopback port. Only the stored record is used here, so
        // nothing needs to listen there.
        var details = ExplorerJobTests.HistorianDetails(KestrelHistorianHost.FreeLoopbackPort());
        var create = await _client.PostAsJsonAsync("/app/sources", new { type = ExplorerJobTests.HistorianType, name = "Fixed type", details });
        // The new source's id is read from the create answer's "i" key.
        var id = (await create.Content.ReadFromJsonAsync<JsonObject>())!["i"]!.GetValue<string>();

        // Changing the type on update is a bad request (400), not a validation failure with an
        // errors map.
        var retype = await _client.PutAsJsonAsync($"/app/sources/{id}", new { name = "Fixed type", type = ExplorerJobTests.AtlasType, details });
        Assert.Equal(HttpStatusCode.BadRequest, retype.StatusCode);
        // With an empty name, the body fails validation with 422 and Name appears among the
        // errors' keys.
        var unnamed = await _client.PutAsJsonAsync($"/app/sources/{id}", new { name = "", details });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, unnamed.StatusCode);
        Assert.Contains("Name", (await unnamed.Content.ReadFromJsonAsync<JsonObject>())!["errors"]!.AsObject().Select(e => e.Key));
        // Historian details whose mode is "Sso" are refused with 400.
        var badMode = await _client.PutAsJsonAsync($"/app/sources/{id}", new { name = "Fixed type", details = ExplorerJobTests.HistorianDetails(5000, mode: "Sso") });
        Assert.Equal(HttpStatusCode.BadRequest, badMode.StatusCode);
        // None of the refused updates touched the stored name, which is read back from the "n"
        // key.
        Assert.Equal("Fixed type", (await _client.GetFromJsonAsync<JsonObject>($"/app/sources/{id}"))!["n"]!.GetValue<string>());

        // For an unknown source id, get, enable and redeploy each answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/app/sources/no-such-source")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PatchAsJsonAsync("/app/sources/no-such-source/enabled", new { enabled = true })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/app/sources/no-such-source/redeploy", null)).StatusCode);
    }

    [Fact]
    public async Task Data_and_stats_queries_need_a_window_that_opens_before_it_closes_and_some_points()
    {
        var start = DateTime.UtcNow.AddHours(-1);
        var references = new[] { Trends.Reference("src", "D", "X") };

        // A window whose end lies before its start is refused with 422, and End appears among the
        // errors' keys.
        var reversed = await _client.PostAsJsonAsync("/app/data", new { s = start, e = start.AddHours(-1), r = references, p = 10 });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, reversed.StatusCode);
        Assert.Contains("End", (await reversed.Content.ReadFromJsonAsync<JsonObject>())!["errors"]!.AsObject().Select(e => e.Key));
        // A valid one-hour window is still refused when it asks for zero points.
        var noPoints = await _client.PostAsJsonAsync("/app/data", new { s = start, e = start.AddHours(1), r = references, p = 0 });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, noPoints.StatusCode);
        // The stats query carries no point count, and a window whose end equals its start is
        // refused there too, so the end must come strictly after the start.
        Assert.Equal(HttpStatusCode.UnprocessableEntity,
            (await _client.PostAsJsonAsync("/app/stats", new { s = start, e = start, r = references })).StatusCode);
    }
}
