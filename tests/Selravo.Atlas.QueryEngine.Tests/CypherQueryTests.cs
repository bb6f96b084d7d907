/*
 * Builds a small in-memory World and runs Cypher text through QueryManager, comparing rows
 * flattened to strings. The shared fixture holds four Pump entities with name and x, one Tank T1,
 * and Feeds edges from the first two pumps created to T1. One test builds its own branching graph
 * to check variable-length matches. Another checks relative-time expressions on their own, against
 * a fixed base time.
 */
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Parsing;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Tests;

public sealed class CypherQueryTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a freshly built world.
    /// </summary>
    private readonly QueryManager _queries;

    public CypherQueryTests()
    {
        var registry = new ComponentRegistry();
        registry.Define<string>("name");
        registry.Define<int>("x");
        var world = new World(registry, 16);
        var pump = world.DefineArchetype("urn:test:Pump", ("name", typeof(string)), ("x", typeof(int)));
        var tank = world.DefineArchetype("urn:test:Tank", ("name", typeof(string)));
        int nameId = registry.GetId("name"), xId = registry.GetId("x");
        var pumps = new List<int>();
        // Pumps are created out of name order so ORDER BY has to do the sorting. pumps[0] is P4
        // and pumps[1] is P1.
        foreach (var (name, x) in new[] { ("P4", 4), ("P1", 1), ("P3", 3), ("P2", 2) })
        {
            var entity = world.CreateEntity(pump);
            var (archetype, row) = world.GetEntity(entity);
            archetype.Set(row, nameId, name);
            archetype.Set(row, xId, x);
            pumps.Add(entity);
        }
        var t1 = world.CreateEntity(tank);
        var (tanks, tankRow) = world.GetEntity(t1);
        tanks.Set(tankRow, nameId, "T1");
        var feeds = world.GetOrRegisterRelType("Feeds");
        // BuildTopology takes parallel source, target and type lists, where index i is edge i,
        // giving P4→T1 and P1→T1. That is why the Feeds match returns P1,P4.
        world.BuildTopology([pumps[0], pumps[1]], [t1, t1], [feeds, feeds]);
        _queries = new QueryManager(world);
    }

    /// <summary>
    /// Joins each row's values with commas and writes null as "null", so a multi-column row
    /// compares as one string such as "7,True".
    /// </summary>
    private List<string> Column(string cypher) =>
        _queries.Execute(cypher).Data.Select(row => string.Join(",", row.Select(v => v?.ToString() ?? "null"))).ToList();

    [Fact]
    public void Match_with_where_order_and_limit_runs_over_the_world()
    {
        // x > 1 keeps P4, P3 and P2. Sorted by name they give P2, P3, P4, and LIMIT 3 keeps all
        // three.
        Assert.Equal(["P2", "P3", "P4"], Column("MATCH (n:Pump) WHERE n.x > 1 RETURN n.name ORDER BY n.name LIMIT 3"));
        Assert.Equal(["P1", "P4"], Column("MATCH (p:Pump)-[:Feeds]->(t:Tank) RETURN p.name ORDER BY p.name"));
        Assert.Equal(["4"], Column("MATCH (n:Pump) RETURN count(n)"));
        Assert.Equal(["P2"], Column("MATCH (n:Pump) WHERE n.name =~ 'P[2]' RETURN n.name"));
    }

    [Fact]
    public void A_list_comprehension_reads_the_built_in_properties_of_its_elements()
    {
        var types = (IEnumerable<object?>)_queries.Execute("MATCH (p:Pump) WITH collect(p) AS ps RETURN [x IN ps | x.typeId]").Data[0][0]!;
        Assert.Equal(Enumerable.Repeat<object?>("urn:test:Pump", 4), types);
    }

    [Fact]
    public void A_syntax_error_is_reported_as_the_engines_error()
    {
        Assert.Throws<CypherSyntaxException>(() => _queries.Execute("MATCH (n:Pump) RETURN n.name LIMT 3"));
    }

    [Fact]
    public void Multiplication_binds_tighter_than_addition_and_not_applies_after_comparison()
    {
        // 1 + 2 * 3 = 7, and NOT (1 > 2) = True.
        Assert.Equal(["7,True"], Column("RETURN 1 + 2 * 3, NOT 1 > 2"));
    }

    [Fact]
    public void Replace_returns_null_for_a_null_search_and_the_string_unchanged_for_an_empty_one()
    {
        Assert.Equal(["null,abc,aXc"], Column("RETURN replace('abc', null, 'X'), replace('abc', '', 'X'), replace('abc', 'b', 'X')"));
    }

    [Fact]
    public void A_chained_comparison_tests_each_neighbouring_pair()
    {
        // The test reads 1 < n.x < 4 as 1 < x AND x < 4, which keeps x = 2 and x = 3, that is P2
        // and P3.
        Assert.Equal(["P2", "P3"], Column("MATCH (n:Pump) WHERE 1 < n.x < 4 RETURN n.name ORDER BY n.name"));
    }

    [Fact]
    public void A_variable_length_match_follows_an_edge_again_on_another_branch()
    {
        // A feeds B and C, both feed D, and D feeds E: E is reached through B and through C.
        var registry = new ComponentRegistry();
        registry.Define<string>("name");
        var world = new World(registry, 16);
        var node = world.DefineArchetype("urn:test:Node", ("name", typeof(string)));
        int nameId = registry.GetId("name");
        var ids = new Dictionary<string, int>();
        foreach (var name in new[] { "A", "B", "C", "D", "E" })
        {
            var entity = world.CreateEntity(node);
            var (archetype, row) = world.GetEntity(entity);
            archetype.Set(row, nameId, name);
            ids[name] = entity;
        }
        var feeds = world.GetOrRegisterRelType("Feeds");
        // The edges are A→B, A→C, B→D, C→D and D→E.
        world.BuildTopology([ids["A"], ids["A"], ids["B"], ids["C"], ids["D"]], [ids["B"], ids["C"], ids["D"], ids["D"], ids["E"]],
            [feeds, feeds, feeds, feeds, feeds]);
        var queries = new QueryManager(world);

        var reached = queries.Execute("MATCH (a:Node)-[:Feeds*1..3]->(b:Node) WHERE a.name = 'A' RETURN b.name ORDER BY b.name").Data
            .Select(row => row[0]?.ToString()).ToList();
        // Each path gives its own row: one hop reaches B and C, two hops reach D via B and via C,
        // and three hops reach E through each D path.
        Assert.Equal(["B", "C", "D", "D", "E", "E"], reached);
    }

    [Theory]
    [InlineData("-1h", "2024-05-17T09:34:00")]
    [InlineData("d+6h", "2024-05-17T06:00:00")]
    [InlineData("M-1y", "2023-05-01T00:00:00")]
    public void Relative_times_clamp_then_offset(string expression, string expected)
    {
        // From a base of 10:34 UTC, "-1h" gives 09:34. "d+6h" clamps to the start of the day and
        // adds 6 h, giving 06:00. "M-1y" clamps to the first of the month and subtracts a year.
        // DateTime equality compares ticks only, so the parsed expected value's Kind does not
        // matter.
        Assert.True(RelativeTimeParser.TryApply(new DateTime(2024, 5, 17, 10, 34, 0, DateTimeKind.Utc), expression, out var result));
        Assert.Equal(DateTime.Parse(expected), result);
    }
}
