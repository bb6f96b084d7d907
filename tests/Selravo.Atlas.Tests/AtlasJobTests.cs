/*
 * Runs each job of the service through the real Program, over an in-memory `HttpClient` from one
 * `AtlasHost` that the whole class shares. Because the host's model repository is a single git
 * repository that persists across tests, every test uses its own domain, library or branch name.
 * Most tests create a model with the `PlantModel` helpers and then read it back, edit it, compile
 * it or query it. A few tests skip the host: one loads and saves an ontology file with
 * `OntologyStore`. Others build a `World` by hand and round-trip it through `WorldEmitter`,
 * `AssemblyCompiler` and the loaded factory, comparing cells before and after.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Shared.Model;
using static Selravo.Atlas.Tests.PlantModel;

namespace Selravo.Atlas.Tests;

/// <summary>
/// One test per job of the Atlas service, each through the real Program on its own domain of a
/// shared host (the model repository is one git repository at the host's config root).
/// </summary>
public class AtlasJobTests(AtlasHost host) : IClassFixture<AtlasHost>
{
    /// <summary>
    /// `CreateClient` goes through the test server in memory, so no port is opened.
    /// </summary>
    private readonly HttpClient _http = host.CreateClient();

    [Fact]
    public async Task Domains_are_created_listed_exported_deleted_and_imported_back()
    {
        await Created(_http.PostAsJsonAsync("/app/domains", new { name = "exported", description = "Round trip" }));
        var list = await _http.GetFromJsonAsync<JsonElement>("/app/domains");
        // A freshly created domain is listed with `hasOntology` true and with the description it
        // was given.
        Assert.Contains(list.EnumerateArray(), d => d.GetProperty("name").GetString() == "exported"
            && d.GetProperty("hasOntology").GetBoolean() && d.GetProperty("description").GetString() == "Round trip");

        // The archive bytes are kept so that the same export can be inspected and imported after
        // the domain is deleted.
        var archive = await _http.GetByteArrayAsync("/app/domains/exported/export");
        // The export holds the domain's ontology at its repository path,
        // domains/exported/ontology.jsonld.
        using (var zip = new ZipArchive(new MemoryStream(archive)))
            Assert.Contains(zip.Entries, e => e.FullName == "domains/exported/ontology.jsonld");

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync("/app/domains/exported")).StatusCode);
        // After deletion the domain is gone from the API, which is what makes the import below a
        // fresh one.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/app/domains/exported")).StatusCode);

        // Inspection reads the archive without importing it and reports a status per item.
        var (status, inspection) = await Send(_http.PostAsync("/app/domains/import/inspect", new ByteArrayContent(archive)));
        Assert.Equal(HttpStatusCode.OK, status);
        // The single item shows as "new" because the domain was deleted above.
        Assert.Equal("new", inspection.GetProperty("items")[0].GetProperty("status").GetString());

        (status, _) = await Send(_http.PostAsync("/app/domains/import?name=exported", new ByteArrayContent(archive)));
        // The import answers OK, not Created.
        Assert.Equal(HttpStatusCode.OK, status);
        var domain = await _http.GetFromJsonAsync<JsonElement>("/app/domains/exported");
        // The description travels inside the archive and survives the round trip.
        Assert.Equal("Round trip", domain.GetProperty("description").GetString());
    }

    [Fact]
    public async Task Entity_types_properties_and_relationship_types_are_edited_in_a_domain()
    {
        await CreateTypesAsync(_http, "types");
        var root = "/app/branches/main/domains/types";

        var types = await _http.GetFromJsonAsync<JsonElement>($"{root}/entity-types");
        // The predicate-based `Assert.Single` requires exactly one Pump type, and Pump must carry
        // exactly one property, Speed.
        var pump = Assert.Single(types.EnumerateArray(), t => t.GetProperty("uri").GetString() == Uri("types", "Pump"));
        Assert.Equal(Uri("types", "Speed"), Assert.Single(pump.GetProperty("properties").EnumerateArray()).GetProperty("uri").GetString());

        var relationship = await _http.GetFromJsonAsync<JsonElement>($"{root}/relationship-types/HasPump");
        // HasPump was created with `baseType` "contains", which the API reports as a containment
        // relationship.
        Assert.True(relationship.GetProperty("isContainment").GetBoolean());
        // The short names "Site" and "Pump" sent at creation come back as full ontology URIs.
        Assert.Equal(Uri("types", "Site"), relationship.GetProperty("sourceNodeType").GetString());
        Assert.Equal(Uri("types", "Pump"), relationship.GetProperty("targetNodeType").GetString());

        var patch = await _http.PatchAsJsonAsync($"{root}/entity-types/Pump",
            new { label = "Pump", comment = "A centrifugal pump", parentType = "atlas:NodeBase" });
        // The patch carries label and parent type together with the new comment.
        Assert.Equal(HttpStatusCode.OK, patch.StatusCode);
        var updated = await _http.GetFromJsonAsync<JsonElement>($"{root}/entity-types/Pump");
        Assert.Equal("A centrifugal pump", updated.GetProperty("comment").GetString());

        // Site is deleted while HasPump still names it as a source type, and the delete still
        // answers NoContent.
        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"{root}/entity-types/Site")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"{root}/entity-types/Site")).StatusCode);
    }

    [Fact]
    public void A_domain_saved_on_its_own_keeps_language_tagged_labels()
    {
        // A throwaway folder laid out as `domains/tagged` stands in for a repository, with no host
        // involved.
        var root = Directory.CreateTempSubdirectory("selravo-atlas-").FullName;
        try
        {
            var domain = Directory.CreateDirectory(Path.Combine(root, "domains", "tagged")).FullName;
            var file = Path.Combine(domain, "ontology.jsonld");
            // The label is a JSON-LD value object with a language tag, which is the form the save
            // must not flatten.
            File.WriteAllText(file, """
                { "@context": { "rdfs": "http://www.w3.org/2000/01/rdf-schema#", "tagged": "urn:atlas:ontology:tagged:" },
                  "@graph": [ { "@id": "tagged:Pump", "rdfs:label": { "@value": "Pumpe", "@language": "de" } } ] }
                """);
            var store = new OntologyStore();
            store.LoadDomain(domain);
            // Saving back over the file it was loaded from means the check below sees only what
            // `Save` wrote.
            store.Save(file);
            // The search string includes a space after the colon, so it also depends on the
            // indented layout `Save` produces.
            Assert.Contains("\"@language\": \"de\"", File.ReadAllText(file));
        }
        finally
        {
            // Removal runs in `finally`, so a failed assertion still cleans up the temp folder.
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task A_property_default_config_names_the_property_it_configures()
    {
        await CreateTypesAsync(_http, "defaults");
        var properties = "/app/branches/main/domains/defaults/properties";
        // The default config names a strategy and a numeric value but not the property it belongs
        // to.
        await Created(_http.PostAsJsonAsync(properties, new
        {
            name = "Rated", label = "Rated", comment = "rpm", attachToTypes = new[] { "Pump" }, range = "xsd:double",
            defaultConfig = new { type = "StaticStrategy", value = 1500 },
        }));

        var config = (await _http.GetFromJsonAsync<JsonElement>($"{properties}/Rated")).GetProperty("defaultConfig");
        Assert.Equal("StaticStrategy", config.GetProperty("type").GetString());
        // The stored config gains `configuresProperty`, filled with the full URI of Rated, even
        // though the request never sent it.
        Assert.Equal(Uri("defaults", "Rated"), config.GetProperty("configuresProperty").GetString());
    }

    [Fact]
    public async Task A_data_type_whose_fields_are_a_keyword_or_differ_only_in_punctuation_compiles()
    {
        await CreateTypesAsync(_http, "compound");
        var root = "/app/branches/main/domains/compound";
        // "class" is a C# keyword, and "a-b" and "a_b" differ only in punctuation, which are the
        // cases the test name describes.
        foreach (var field in new[] { "class", "a-b", "a_b" })
            await Created(_http.PostAsJsonAsync($"{root}/properties",
                new { name = field, label = field, comment = "x", attachToTypes = new[] { "Pump" }, range = "xsd:double" }));
        // The compound type Reading groups all three fields.
        await Created(_http.PostAsJsonAsync($"{root}/data-types",
            new { name = "Reading", label = "Reading", comment = "r", fields = new[] { "class", "a-b", "a_b" } }));

        // The save-time compile preview of any function compiles the domain's compound types too.
        var (status, saved) = await Send(_http.PostAsJsonAsync("/api/v1/branches/main/domains/compound/functions", new
        {
            name = "Two", label = "Two", comment = "t", parameters = Array.Empty<object>(),
            output = new { name = "y", type = "xsd:double", predicateUri = Uri("compound", "Speed") },
            implementation = new { body = "return 2.0;" },
        }));
        Assert.Equal(HttpStatusCode.Created, status);
        // An empty diagnostics list means Reading compiled alongside the function body.
        Assert.Empty(saved.GetProperty("compileDiagnostics").EnumerateArray());
    }

    [Fact]
    public async Task A_library_is_imported_by_a_domain_whose_types_derive_from_it()
    {
        // Libraries are created at top level, and their types are then written on a branch just as
        // a domain's are.
        await Created(_http.PostAsJsonAsync("/app/libraries", new { name = "mech", description = "Mechanical parts" }));
        await Created(_http.PostAsJsonAsync("/app/branches/main/libraries/mech/entity-types",
            new { name = "Motor", label = "Motor", comment = "A motor", parentType = "atlas:NodeBase" }));
        await Created(_http.PostAsJsonAsync("/app/domains", new { name = "drives" }));

        await Created(_http.PostAsJsonAsync("/app/branches/main/domains/drives/imports", new { library = "mech" }));
        var imports = await _http.GetFromJsonAsync<string[]>("/app/branches/main/domains/drives/imports");
        // The imports list starts with atlas-core, which was never requested, followed by the
        // library added here.
        Assert.Equal(["atlas-core", "mech"], imports);

        var derived = await Created(_http.PostAsJsonAsync("/app/branches/main/domains/drives/entity-types",
            new { name = "BigMotor", label = "Big motor", comment = "x", parentType = "mech:Motor" }));
        // The prefixed parent "mech:Motor" is expanded to the library's full URI.
        Assert.Equal("urn:atlas:ontology:mech:Motor", derived.GetProperty("parentType").GetString());

        // A library in use is not deleted: the refusal names the domain that imports it.
        var (status, problem) = await Send(_http.DeleteAsync("/app/libraries/mech"));
        // A library that a domain imports cannot be deleted; the conflict body lists the importing
        // domains under `dependents`.
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("drives", problem.GetProperty("dependents")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Instance_maps_bind_instances_and_are_updated_and_removed_by_id()
    {
        await CreateTypesAsync(_http, "mapped");
        await CreateInstancesAsync(_http, "mapped");
        var maps = "/app/branches/main/domains/mapped/instance-maps";

        // Map listing uses the trailing-slash route, and only the "assets" map exists in this
        // domain.
        Assert.Equal(["assets"], await _http.GetFromJsonAsync<string[]>($"{maps}/"));
        var definitions = await _http.GetFromJsonAsync<JsonElement>($"{maps}/assets/instances");
        // Instance definitions come back in the order they were created.
        Assert.Equal(["site", "pumps", "haspump"], definitions.EnumerateArray().Select(d => d.GetProperty("id").GetString()));

        // Patch, get and delete address an instance by id alone, with no map name in the path.
        var patch = await _http.PatchAsJsonAsync($"{maps}/instances/site", new { label = "North site" });
        Assert.Equal(HttpStatusCode.OK, patch.StatusCode);
        var site = await _http.GetFromJsonAsync<JsonElement>($"{maps}/instances/site");
        Assert.Equal("North site", site.GetProperty("label").GetString());
        // The patch sent only a label, so the instance id stays as created.
        Assert.Equal("S-1", site.GetProperty("instanceId").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"{maps}/instances/haspump")).StatusCode);
        // The deleted instance is gone from the id route.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"{maps}/instances/haspump")).StatusCode);
    }

    [Fact]
    public async Task Instance_maps_expand_serial_numbers_past_the_int_range()
    {
        await CreateTypesAsync(_http, "serials");
        var maps = "/app/branches/main/domains/serials/instance-maps";
        await Created(_http.PostAsJsonAsync($"{maps}/", new { name = "assets" }));
        // The range 4000000001-4000000002 lies beyond `int.MaxValue` (2147483647), so expanding it
        // has to work with a wider numeric type.
        await Created(_http.PostAsJsonAsync($"{maps}/assets/instances", new
        {
            id = "pumps", name = "Pumps", type = Uri("serials", "Pump"), instanceId = "P-[n, S0000000000]", label = "Pump [n]",
            map = new[] { new { name = "n", data = "4000000001-4000000002" } },
        }));

        // Two serials in the range produce two instances; no relationships are defined in this
        // domain.
        Assert.Equal(2, (await CompileAsync(_http, "serials")).GetProperty("instanceCount").GetInt32());
        var rows = await QueryAsync(_http, "serials", "MATCH (p:Pump) RETURN p.entityId ORDER BY p.entityId");
        // Each serial appears in full after "P-" in the formatted id.
        Assert.Equal(
            ["P-S4000000001", "P-S4000000002"],
            rows.GetProperty("data").EnumerateArray().Select(r => r[0].GetString()));
    }

    [Fact]
    public async Task A_compiled_world_answers_cypher_queries_and_unloads()
    {
        await CreateTypesAsync(_http, "world");
        await CreateInstancesAsync(_http, "world");

        var compiled = await CompileAsync(_http, "world");
        // Four instances are S-1 plus P-1, P-2 and P-3.
        Assert.Equal(4, compiled.GetProperty("instanceCount").GetInt32());
        // Three edges are one HasPump edge for each pump.
        Assert.Equal(3, compiled.GetProperty("edgeCount").GetInt32());
        var status = await _http.GetFromJsonAsync<JsonElement>("/app/branches/main/domains/world/world");
        // A world compiled just now is not stale.
        Assert.False(status.GetProperty("isStale").GetBoolean());

        var rows = await QueryAsync(_http, "world",
            "MATCH (s:Site)-[:HasPump]->(p:Pump) WHERE p.Speed > 1000 RETURN s.entityId, p.entityId, p.Speed ORDER BY p.entityId");
        // Column names are the return expressions exactly as written in the query.
        Assert.Equal(["s.entityId", "p.entityId", "p.Speed"], rows.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        // Each row is joined with '|' for comparison, and Speed 1450 prints as "1450".
        Assert.Equal(
            ["S-1|P-1|1450", "S-1|P-2|1450", "S-1|P-3|1450"],
            rows.GetProperty("data").EnumerateArray().Select(r => string.Join('|', r.EnumerateArray().Select(v => v.ToString()))));

        // DELETE on the world unloads it; the model itself stays.
        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync("/app/branches/main/domains/world/world")).StatusCode);
        var (code, problem) = await Send(_http.PostAsJsonAsync("/app/branches/main/domains/world/queries",
            new { cypher = "MATCH (p:Pump) RETURN count(p)" }));
        Assert.Equal(HttpStatusCode.BadRequest, code);
        // Querying after the unload fails with 400 and the code `Query.NotCompiled` instead of
        // returning empty rows.
        Assert.Equal("Query.NotCompiled", problem.GetProperty("code").GetString());
    }

    [Fact]
    public void An_emitted_world_keeps_entity_ids_and_edges_when_two_archetypes_alternate()
    {
        var world = new World(new ComponentRegistry(), 8);
        world.Components.Define<string>("name");
        var pumps = world.DefineArchetype("Pump", ("name", typeof(string)));
        var sites = world.DefineArchetype("Site", ("name", typeof(string)));
        // Entities are created alternating Pump, Site, Pump, so ids 0, 1 and 2 land in different
        // archetypes, P-1 and P-2 in one and S-1 in the other; column 0 holds the name.
        foreach (var (archetype, name) in new[] { (pumps, "P-1"), (sites, "S-1"), (pumps, "P-2") })
            archetype.Set(world.GetEntity(world.CreateEntity(archetype)).Row, 0, name);
        // One HasPump edge, from entity 1 (S-1) to entity 2 (P-2).
        world.BuildTopology([1], [2], [world.GetOrRegisterRelType("HasPump")]);

        var rebuilt = Rebuild(world);
        // The rebuilt world must keep each id pointing at the same name even though the archetypes
        // alternate.
        Assert.Equal(["P-1", "S-1", "P-2"], Enumerable.Range(0, 3).Select(id => Cell<string>(rebuilt, id)));
        // `NodeOffsets[1]` indexes S-1's first edge in `EdgeTargets`, and that edge must still
        // reach P-2.
        Assert.Equal("P-2", Cell<string>(rebuilt, rebuilt.EdgeTargets[rebuilt.NodeOffsets[1]]));
    }

    [Fact]
    public void An_emitted_world_keeps_enum_struct_and_object_cells()
    {
        var world = new World(new ComponentRegistry(), 8);
        world.Components.Define<DayOfWeek>("day");
        world.Components.Define<decimal>("price");
        world.Components.Define<object>("value");
        // Component columns 0, 1 and 2 are an enum, a decimal and an object, which the following
        // `Set` and `Cell` calls address by index.
        var shifts = world.DefineArchetype("Shift", ("day", typeof(DayOfWeek)), ("price", typeof(decimal)), ("value", typeof(object)));
        var row = world.GetEntity(world.CreateEntity(shifts)).Row;
        shifts.Set(row, 0, DayOfWeek.Friday);
        shifts.Set(row, 1, 12.75m);
        // The object column holds a boxed double, so the rebuilt cell must keep both its type and
        // its value.
        shifts.Set<object>(row, 2, 1450.5);

        var rebuilt = Rebuild(world);
        Assert.Equal(DayOfWeek.Friday, Cell<DayOfWeek>(rebuilt, 0));
        Assert.Equal(12.75m, Cell<decimal>(rebuilt, 0, 1));
        Assert.Equal(1450.5, Cell<object>(rebuilt, 0, 2));
    }

    /// <summary>
    /// Emits source for the world, compiles it into an assembly, loads its factory and creates a
    /// new `World` from it.
    /// </summary>
    private static World Rebuild(World world) =>
        AssemblyCompiler.LoadFactory(AssemblyCompiler.Compile(WorldEmitter.Emit(world))).Create();

    /// <summary>
    /// Reads one cell by entity id; `componentId` defaults to the first column.
    /// </summary>
    private static T Cell<T>(World world, int entityId, int componentId = 0)
    {
        var (archetype, row) = world.GetEntity(entityId);
        return archetype.Get<T>(row, componentId);
    }

    [Fact]
    public async Task Branches_carry_commits_that_compare_diff_and_merge()
    {
        await Created(_http.PostAsJsonAsync("/app/domains", new { name = "versioned" }));
        // The branch starts from main after the domain exists, so the domain is present on it.
        await Created(_http.PostAsJsonAsync("/app/branches/", new { name = "feature", from = "main" }));
        var branches = await _http.GetFromJsonAsync<JsonElement>("/app/branches/");
        Assert.Contains(branches.EnumerateArray(), b => b.GetProperty("name").GetString() == "feature");

        // This write on the feature branch is its only commit ahead of main.
        await Created(_http.PostAsJsonAsync("/app/branches/feature/domains/versioned/entity-types",
            new { name = "Valve", label = "Valve", comment = "A valve", parentType = "atlas:NodeBase" }));

        var compare = await _http.GetFromJsonAsync<JsonElement>("/app/branches/feature/compare?base=main");
        // One write gives `aheadCount` 1, and the changed file is the domain's ontology.
        Assert.Equal(1, compare.GetProperty("aheadCount").GetInt32());
        Assert.Equal("domains/versioned/ontology.jsonld", compare.GetProperty("changedFiles")[0].GetProperty("path").GetString());

        // `limit=1` returns just the newest commit, which is the Valve write.
        var head = (await _http.GetFromJsonAsync<JsonElement>("/app/branches/feature/commits?limit=1")).GetProperty("commits")[0];
        Assert.Contains("Valve", head.GetProperty("message").GetString());
        var sha = head.GetProperty("hash").GetString();
        var files = await _http.GetFromJsonAsync<JsonElement>($"/app/commits/{sha}/files");
        Assert.Equal("domains/versioned/ontology.jsonld", files[0].GetProperty("path").GetString());
        // The diff takes its "before" side from main, where Valve does not exist yet.
        var diff = await _http.GetFromJsonAsync<JsonElement>($"/app/commits/{sha}/diff?path=domains/versioned/ontology.jsonld&base=main");
        Assert.DoesNotContain("versioned:Valve", diff.GetProperty("beforeContent").GetString());

        var merge = await _http.PostAsJsonAsync("/app/branches/feature/merge", new { target = "main" });
        var merged = await merge.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(merged.GetProperty("success").GetBoolean());
        // After the merge, Valve is readable on main.
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/app/branches/main/domains/versioned/entity-types/Valve")).StatusCode);
    }

    [Fact]
    public async Task A_branch_with_a_long_slashed_name_takes_writes()
    {
        await Created(_http.PostAsJsonAsync("/app/libraries", new { name = "valves", description = "Valves" }));
        await Created(_http.PostAsJsonAsync("/app/domains", new { name = "upgraded" }));
        // A slashed name that is also long is the case this test covers.
        const string branch = "plant/north-site/pump-upgrades-2026-q1/motors";
        await Created(_http.PostAsJsonAsync("/app/branches/", new { name = branch, from = "main" }));

        // `EscapeDataString` turns each '/' into %2F, so the branch stays one route segment; the
        // request body sends the raw name.
        var imports = $"/app/branches/{System.Uri.EscapeDataString(branch)}/domains/upgraded/imports";
        await Created(_http.PostAsJsonAsync(imports, new { library = "valves" }));
        // The import was written to the slashed branch and is read back through the same escaped
        // route.
        Assert.Equal(["atlas-core", "valves"], await _http.GetFromJsonAsync<string[]>(imports));
    }

    [Fact]
    public async Task A_slashed_branch_takes_entity_types_and_compiles_its_world()
    {
        await Created(_http.PostAsJsonAsync("/app/domains", new { name = "slashed" }));
        const string branch = "plant/south-site";
        await Created(_http.PostAsJsonAsync("/app/branches/", new { name = branch, from = "main" }));

        var root = $"/app/branches/{System.Uri.EscapeDataString(branch)}/domains/slashed";
        await Created(_http.PostAsJsonAsync($"{root}/entity-types",
            new { name = "Valve", label = "Valve", comment = "A valve", parentType = "atlas:NodeBase" }));
        var types = await _http.GetFromJsonAsync<JsonElement>($"{root}/entity-types");
        Assert.Contains(types.EnumerateArray(), t => t.GetProperty("uri").GetString() == Uri("slashed", "Valve"));
        // The write stayed on the slashed branch and is not visible on main.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/app/branches/main/domains/slashed/entity-types/Valve")).StatusCode);

        // Compiling through the escaped route works, and the world it builds is reported as
        // current.
        Assert.Equal(HttpStatusCode.OK, (await _http.PutAsync($"{root}/world", null)).StatusCode);
        var status = await _http.GetFromJsonAsync<JsonElement>($"{root}/world");
        Assert.False(status.GetProperty("isStale").GetBoolean());
    }

    [Fact]
    public async Task The_other_branch_routes_reach_a_slashed_branch_too()
    {
        await Created(_http.PostAsJsonAsync("/app/domains", new { name = "reached" }));
        var branch = System.Uri.EscapeDataString("plant/east-site");
        // The URL uses the escaped name while the body carries it raw.
        await Created(_http.PostAsJsonAsync("/app/branches/", new { name = "plant/east-site", from = "main" }));

        // The property is attached to no type, so it exists only as a domain property.
        await Created(_http.PostAsJsonAsync($"/app/branches/{branch}/domains/reached/properties",
            new { name = "Flow", label = "Flow", comment = "m3/h", attachToTypes = Array.Empty<string>(), range = "xsd:double" }));
        // Both the /app and /api/v1 route scopes must resolve the escaped branch segment.
        foreach (var scope in new[] { "/app", "/api/v1" })
        {
            Assert.Contains(Uri("reached", "Flow"), await _http.GetStringAsync($"{scope}/branches/{branch}/domains/reached/properties"));
            Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync($"{scope}/branches/{branch}/domains/reached/relationship-types")).StatusCode);
        }
    }

    [Fact]
    public async Task Branch_commits_and_deletes_need_no_query_options()
    {
        // The new branch has no commits of its own but inherits main's history.
        await Created(_http.PostAsJsonAsync("/app/branches/", new { name = "plain", from = "main" }));
        foreach (var url in new[] { "/app/branches/plain/commits", "/api/v1/branches/plain/commits" })
        {
            var page = await _http.GetFromJsonAsync<JsonElement>(url);
            // With no query options, both scopes still return a non-empty commits page.
            Assert.NotEmpty(page.GetProperty("commits").EnumerateArray());
        }

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync("/api/v1/branches/plain")).StatusCode);
        var branches = await _http.GetFromJsonAsync<JsonElement>("/app/branches/");
        // Deleting through /api/v1 removes the branch from the /app listing.
        Assert.DoesNotContain(branches.EnumerateArray(), b => b.GetProperty("name").GetString() == "plain");
    }

    [Fact]
    public async Task I3x_serves_namespaces_objects_and_their_values()
    {
        await CreateTypesAsync(_http, "i3x");
        await CreateInstancesAsync(_http, "i3x");
        await CompileAsync(_http, "i3x");

        var info = await _http.GetFromJsonAsync<JsonElement>("/i3x/v1/info");
        // The info endpoint names the server "Atlas".
        Assert.Equal("Atlas", info.GetProperty("result").GetProperty("serverName").GetString());
        var namespaces = await _http.GetFromJsonAsync<JsonElement>("/i3x/v1/namespaces");
        // Each domain is listed as an i3x namespace under its ontology URI without a trailing
        // colon.
        Assert.Contains(namespaces.GetProperty("result").EnumerateArray(), n => n.GetProperty("uri").GetString() == "urn:atlas:ontology:i3x");

        var objects = await _http.GetFromJsonAsync<JsonElement>("/i3x/v1/objects");
        var pump = Assert.Single(objects.GetProperty("result").EnumerateArray(),
            o => o.GetProperty("elementId").GetString() == "urn:atlas:i3x:instance:i3x:P-2");
        // P-2's parent is S-1 through the HasPump containment relationship.
        Assert.Equal("urn:atlas:i3x:instance:i3x:S-1", pump.GetProperty("parentId").GetString());
        Assert.Equal(Uri("i3x", "Pump"), pump.GetProperty("typeElementId").GetString());

        var (_, values) = await Send(_http.PostAsJsonAsync("/i3x/v1/objects/value",
            new { elementIds = new[] { "urn:atlas:i3x:instance:i3x:P-2", "urn:atlas:i3x:instance:i3x:P-9" } }));
        var results = values.GetProperty("results");
        // Results come back per id in request order; P-2's value object exposes Speed under its
        // short name.
        Assert.Equal(1450, results[0].GetProperty("result").GetProperty("value").GetProperty("Speed").GetDouble());
        Assert.False(results[1].GetProperty("success").GetBoolean());
        // The unknown id fails on its own with status 404 while the batch as a whole still
        // returns.
        Assert.Equal(404, results[1].GetProperty("error").GetProperty("status").GetInt32());
    }
}
