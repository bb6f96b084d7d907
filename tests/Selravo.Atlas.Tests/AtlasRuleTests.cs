/*
 * Tests drive Atlas over HTTP through the shared AtlasHost fixture and build plant models with the
 * PlantModel helpers. Each test uses its own domain name, so tests sharing the host's repository
 * do not collide. Each provokes refusals: bad names and references, an abstract type instantiated,
 * bad queries, a compile over the unlicensed instance limit, and a conflicting merge. It checks
 * the status and the problem detail or code, then reads the model back to show the refused write
 * left nothing behind. The merge test then settles the conflict and shows that a clean merge joins
 * both branches' entity types.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static Selravo.Atlas.Tests.PlantModel;

namespace Selravo.Atlas.Tests;

/// <summary>The rules the jobs rest on: refusals name the violation and leave the model alone.</summary>
public class AtlasRuleTests(AtlasHost host) : IClassFixture<AtlasHost>
{
    /// <summary>
    /// One client serves every test in the class, and the host behind it is the class fixture, so
    /// domains and branches made by one test stay for the others.
    /// </summary>
    private readonly HttpClient _http = host.CreateClient();

    [Fact]
    public async Task Invalid_names_and_references_are_refused_with_the_violation()
    {
        await CreateTypesAsync(_http, "named");

        // Send returns the status together with the parsed body, and the refusal body must carry a
        // "detail" text that contains the given fragment.
        async Task Refused(HttpStatusCode expected, Task<HttpResponseMessage> request, string detail)
        {
            var (status, problem) = await Send(request);
            Assert.Equal(expected, status);
            Assert.Contains(detail, problem.GetProperty("detail").GetString());
        }

        await Refused(HttpStatusCode.BadRequest, _http.PostAsJsonAsync("/app/domains", new { name = "bad/name" }), "invalid characters");
        await Refused(HttpStatusCode.BadRequest, _http.PostAsJsonAsync("/app/domains", new { name = " " }), "cannot be empty");
        // "named" was created by CreateTypesAsync above, so this is the duplicate case and gets
        // 409 rather than 400.
        await Refused(HttpStatusCode.Conflict, _http.PostAsJsonAsync("/app/domains", new { name = "named" }), "already exists");
        await Refused(HttpStatusCode.BadRequest, _http.PostAsJsonAsync("/app/branches/", new { name = "bad..name", from = "main" }), "'..'");
        // Deleting main is refused with 403 because it is the default branch.
        await Refused(HttpStatusCode.Forbidden, _http.DeleteAsync("/app/branches/main"), "default branch");
        // The request is well formed except for baseType, which names no relationship type; the
        // check at the end shows that Feeds was not added anyway.
        await Refused(HttpStatusCode.BadRequest, _http.PostAsJsonAsync("/app/branches/main/domains/named/relationship-types",
                new { name = "Feeds", baseType = "Nothing", label = "Feeds", sourceNodeType = "Pump", targetNodeType = "Pump" }),
            "does not name an existing relationship type");

        // Nothing of the refused writes reached the model.
        var domains = await _http.GetFromJsonAsync<JsonElement>("/app/domains");
        Assert.DoesNotContain(domains.EnumerateArray(), d => d.GetProperty("name").GetString()!.StartsWith("bad"));
        Assert.DoesNotContain("bad..name", await _http.GetStringAsync("/app/branches/"));
        var relationships = await _http.GetFromJsonAsync<JsonElement>("/app/branches/main/domains/named/relationship-types");
        // The collection expression compares the whole sequence, so HasPump must be the only
        // relationship type left.
        Assert.Equal([Uri("named", "HasPump")], relationships.EnumerateArray().Select(r => r.GetProperty("uri").GetString()));
    }

    [Fact]
    public async Task An_abstract_type_is_not_instantiated()
    {
        await Created(_http.PostAsJsonAsync("/app/domains", new { name = "abstract" }));
        await Created(_http.PostAsJsonAsync("/app/branches/main/domains/abstract/entity-types",
            new { name = "Equipment", label = "Equipment", comment = "Base", parentType = "atlas:NodeBase", isAbstract = true }));
        await Created(_http.PostAsJsonAsync("/app/branches/main/domains/abstract/instance-maps/", new { name = "assets" }));

        var (status, problem) = await Send(_http.PostAsJsonAsync("/app/branches/main/domains/abstract/instance-maps/assets/instances",
            new { id = "eq", name = "Eq", type = Uri("abstract", "Equipment"), instanceId = "E-1" }));
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Contains("marked abstract", problem.GetProperty("detail").GetString());
        // The instance map must still be empty, so the refused instance left no trace.
        Assert.Empty(await _http.GetFromJsonAsync<JsonElement[]>("/app/branches/main/domains/abstract/instance-maps/assets/instances"));
    }

    [Fact]
    public async Task Query_mistakes_are_the_callers_and_answer_400_with_their_code()
    {
        await CreateTypesAsync(_http, "queried");
        await CreateInstancesAsync(_http, "queried");
        var queries = "/app/branches/main/domains/queried/queries";

        // No world has been compiled for this domain yet, so even a valid query gets
        // Query.NotCompiled.
        var (status, problem) = await Send(_http.PostAsJsonAsync(queries, new { cypher = "MATCH (p:Pump) RETURN p" }));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Query.NotCompiled", problem.GetProperty("code").GetString());

        await CompileAsync(_http, "queried");
        (status, problem) = await Send(_http.PostAsJsonAsync(queries, new { cypher = "MATCH (p:Pump RETURN p" }));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Query.SyntaxError", problem.GetProperty("code").GetString());

        (status, _) = await Send(_http.PostAsJsonAsync(queries, new { cypher = " " }));
        Assert.Equal(HttpStatusCode.BadRequest, status);

        var rows = await QueryAsync(_http, "queried", "MATCH (p:Pump) RETURN count(p)");
        // The map range "1-3" gives pumps P-1, P-2 and P-3, so count(p) is 3 in the first cell of
        // the first row.
        Assert.Equal(3, rows.GetProperty("data")[0][0].GetInt32());
    }

    [Fact]
    public async Task The_unlicensed_instance_limit_refuses_a_compile_past_it()
    {
        await CreateTypesAsync(_http, "big");
        await Created(_http.PostAsJsonAsync("/app/branches/main/domains/big/instance-maps/", new { name = "many" }));
        // The range 1-1011 gives 1011 pumps, 11 past the limit of 1000 named in the refusal, so
        // the compile gets 403.
        await Created(_http.PostAsJsonAsync("/app/branches/main/domains/big/instance-maps/many/instances",
            new { id = "pumps", name = "Pumps", type = Uri("big", "Pump"), instanceId = "P-[n]", map = new[] { new { name = "n", data = "1-1011" } } }));

        var (status, problem) = await Send(_http.PutAsync("/app/branches/main/domains/big/world", null));
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Contains("'Instances' entitlement", problem.GetProperty("detail").GetString());
        Assert.Contains("limit 1000", problem.GetProperty("detail").GetString());
        // The refused compile must leave no world behind, so reading it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/app/branches/main/domains/big/world")).StatusCode);
    }

    [Fact]
    public async Task Merges_union_the_ontologies_but_stop_at_a_conflicting_instance_map()
    {
        await CreateTypesAsync(_http, "merged");
        await CreateInstancesAsync(_http, "merged");
        await Created(_http.PostAsJsonAsync("/app/branches/", new { name = "rival", from = "main" }));
        // Each branch adds its own entity type, which merges cleanly, and relabels the same site
        // instance, which conflicts.
        foreach (var (branch, name) in new[] { ("main", "Ours"), ("rival", "Theirs") })
        {
            await Created(_http.PostAsJsonAsync($"/app/branches/{branch}/domains/merged/entity-types",
                new { name, label = name, comment = branch, parentType = "atlas:NodeBase" }));
            var patch = await _http.PatchAsJsonAsync($"/app/branches/{branch}/domains/merged/instance-maps/instances/site",
                new { label = $"{name} site" });
            Assert.Equal(HttpStatusCode.OK, patch.StatusCode);
        }

        // Both sides changed the same line of the instance map: git cannot merge it, and the
        // merge is undone.
        var (_, merge) = await Send(_http.PostAsJsonAsync("/app/branches/rival/merge", new { target = "main" }));
        // The failed result names the conflicting instance-map file, and afterwards main keeps its
        // own label and has not gained Theirs.
        Assert.False(merge.GetProperty("success").GetBoolean());
        Assert.True(merge.GetProperty("hasConflicts").GetBoolean());
        Assert.Contains("domains/merged/instances/assets.map.json", merge.ToString());
        var site = await _http.GetFromJsonAsync<JsonElement>("/app/branches/main/domains/merged/instance-maps/instances/site");
        Assert.Equal("Ours site", site.GetProperty("label").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/app/branches/main/domains/merged/entity-types/Theirs")).StatusCode);

        // With the instance maps agreeing, the two ontologies' graphs are joined.
        var agree = await _http.PatchAsJsonAsync("/app/branches/rival/domains/merged/instance-maps/instances/site",
            new { label = "Ours site" });
        Assert.Equal(HttpStatusCode.OK, agree.StatusCode);
        (_, merge) = await Send(_http.PostAsJsonAsync("/app/branches/rival/merge", new { target = "main" }));
        // The merge body is the failure message, so a failed merge shows why.
        Assert.True(merge.GetProperty("success").GetBoolean(), merge.ToString());
        var types = await _http.GetFromJsonAsync<JsonElement>("/app/branches/main/domains/merged/entity-types");
        var names = types.EnumerateArray().Select(t => t.GetProperty("label").GetString()).ToList();
        Assert.Contains("Ours", names);
        Assert.Contains("Theirs", names);
    }
}
