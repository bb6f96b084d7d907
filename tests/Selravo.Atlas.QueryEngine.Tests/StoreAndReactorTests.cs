/*
 * Builds a World whose property values come from strategy entities linked to their owners by
 * temporal edges, with one relation type for each property. Pump flow is bound to the external
 * store. Pump setpoint.Value has two static values, each valid from its own date. Sensor doubled
 * is calculated from temp, and Tank level refers to the sensor's doubled by URI and property name.
 * Each query runs on a new CypherEngine given the function registry and a RecordingStore. The
 * store records every range request, filters only on Timestamp and returns the rest as residual.
 * Tests check which predicates were pushed down, valueAt history, recomputation through the change
 * bus, null comparisons and LIMIT after aggregation.
 */
using Selravo.Atlas.QueryEngine.Reactor;
using Selravo.Atlas.QueryEngine.Subscriptions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.QueryEngine.Tests;

/// <summary>
/// Store-backed, time-ranged and calculated properties through CypherEngine, wired the way
/// Atlas's compile handler builds it: new CypherEngine(world, functionRegistry:, externalStore:).
/// </summary>
public sealed class StoreAndReactorTests
{
    private const string Bound = "urn:atlas:vocab:BoundStrategyNode";
    private const string Static = "urn:atlas:vocab:StaticStrategyNode";
    private const string Calculated = "urn:atlas:vocab:CalculatedStrategyNode";
    private const string Reference = "urn:atlas:vocab:ReferenceStrategyNode";

    /// <summary>
    /// Captured once for the class. Store rows are placed relative to it, and the pushed-time
    /// assertions bound against it.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    private readonly ComponentRegistry _registry = new();
    private readonly World _world;
    private readonly RecordingStore _store = new();
    private readonly FunctionRegistry _functions = new();
    private readonly int _pump, _sensor, _tank, _tempId, _doubledId;

    public StoreAndReactorTests()
    {
        var r = _registry;
        r.Define<string>("name");
        r.Define<object>("flow");
        r.Define<object>("setpoint");
        r.Define<double>("setpoint.Value");
        _tempId = r.Define<double>("temp");
        _doubledId = r.Define<double>("doubled");
        r.Define<double>("level");
        r.Define<string>("urn:atlas:vocab:bindingPath");
        r.Define<double>("@strategy:value");
        r.Define<string>("@strategy:functionUri");
        r.Define<object>("@strategy:arguments");
        r.Define<string>("@strategy:refInstanceUri");
        r.Define<string>("@strategy:refPropertyUri");
        _world = new World(r, 32);

        var pumps = _world.DefineArchetype("urn:test:Pump", ("name", typeof(string)), ("flow", typeof(object)),
            ("setpoint", typeof(object)), ("setpoint.Value", typeof(double)));
        var sensors = _world.DefineArchetype("urn:test:Sensor", ("temp", typeof(double)), ("doubled", typeof(double)));
        var tanks = _world.DefineArchetype("urn:test:Tank", ("level", typeof(double)));
        var bound = _world.DefineArchetype(Bound, ("urn:atlas:vocab:bindingPath", typeof(string)));
        var statics = _world.DefineArchetype(Static, ("@strategy:value", typeof(double)));
        var calcs = _world.DefineArchetype(Calculated, ("@strategy:functionUri", typeof(string)), ("@strategy:arguments", typeof(object)));
        var refs = _world.DefineArchetype(Reference, ("@strategy:refInstanceUri", typeof(string)), ("@strategy:refPropertyUri", typeof(string)));

        _pump = Create(pumps, ("name", "P1"));
        _sensor = Create(sensors, ("temp", 0.0));
        _tank = Create(tanks);
        // Lets the reference strategy's refInstanceUri "urn:test:sensor1" resolve to the sensor
        // entity.
        _world.SetUriToEntityIndex(new Dictionary<string, int> { ["urn:test:sensor1"] = _sensor });

        // flow: a bound compound series answered by the external store.
        var flow = new CompoundTypeDescriptor("urn:test:Flow",
        [
            new CompoundFieldDescriptor("Timestamp", typeof(DateTime), "http://www.w3.org/2001/XMLSchema#dateTime", null, true),
            new CompoundFieldDescriptor("Value", typeof(double), "http://www.w3.org/2001/XMLSchema#double"),
        ]);
        // The empty field map leaves flow with no leaf columns, so its rows come from the store
        // through the bound strategy's bindingPath.
        _world.SetCompoundPropertyBinding(new CompoundPropertyBinding(r.GetId("flow"), flow, new Dictionary<string, int>(), false));
        // A validFrom of 0 makes the strategy apply from the earliest time.
        Strategy("flow", _pump, Create(bound, ("urn:atlas:vocab:bindingPath", "urn:test:binding:flow")), 0);

        // setpoint: a compound whose leaf changed strategy on 1 Jan and 1 Jun 2024.
        var setpoint = new CompoundTypeDescriptor("urn:test:Setpoint",
            [new CompoundFieldDescriptor("Value", typeof(double), "http://www.w3.org/2001/XMLSchema#double")]);
        _world.SetCompoundPropertyBinding(new CompoundPropertyBinding(r.GetId("setpoint"), setpoint,
            new Dictionary<string, int> { ["Value"] = r.GetId("setpoint.Value") }, false));
        // The earlier static (10) and the later one (20) are both edges from the pump. The
        // valid-from tick of each edge decides which one a time-specific read picks.
        Strategy("setpoint.Value", _pump, Create(statics, ("@strategy:value", 10.0)), new DateTime(2024, 1, 1).Ticks);
        Strategy("setpoint.Value", _pump, Create(statics, ("@strategy:value", 20.0)), new DateTime(2024, 6, 1).Ticks);

        // doubled = 2 * temp (calculated); level refers to the sensor's doubled.
        _functions.Register("urn:test:fn:double", args => (double)args["x"]! * 2);
        // The argument x is read from the same entity's temp column, and the registered function
        // returns it doubled.
        Strategy("doubled", _sensor, Create(calcs, ("@strategy:functionUri", "urn:test:fn:double"),
            ("@strategy:arguments", (IReadOnlyList<StrategyArgument>)[new StrategyArgument("x", 0, new PropRefArgSource("temp"))])), 0);
        Strategy("level", _tank, Create(refs, ("@strategy:refInstanceUri", "urn:test:sensor1"), ("@strategy:refPropertyUri", "doubled")), 0);
        // The index records that doubled depends on temp and that temp feeds doubled. Its routing
        // maps a change of (sensor, temp) to recomputing doubled on the sensor itself.
        _world.SetPropertyDependencyIndex(new PropertyDependencyIndex(
            new Dictionary<int, IReadOnlyList<int>> { [_doubledId] = [_tempId] },
            new Dictionary<int, IReadOnlyList<int>> { [_tempId] = [_doubledId] },
            new Dictionary<int, CalcRouting>
            {
                [_doubledId] = new CalcRouting(
                    new Dictionary<(int, int), IReadOnlyList<int>> { [(_sensor, _tempId)] = [_sensor] },
                    new Dictionary<int, IReadOnlyCollection<(int, int)>> { [_sensor] = [(_sensor, _tempId)] }),
            }));

        // Built after every Strategy edge has been added. The topology gets empty lists, since
        // these tests use no ordinary edges.
        _world.TemporalEdges.Build(_world.EntityCount);
        _world.BuildTopology([], [], []);

        // Rows lie 180, 30, 20, 10 and 5 minutes before Now, with values 50, 3, 8, 200 and 9. Only
        // the first falls outside the last hour.
        _store.Rows.AddRange(new (double MinutesAgo, double Value)[] { (180, 50), (30, 3), (20, 8), (10, 200), (5, 9) }
            .Select(p => new CompoundValue(flow, [Now.AddMinutes(-p.MinutesAgo), p.Value])));
    }

    private int Create(Archetype archetype, params (string Component, object Value)[] values)
    {
        var entity = _world.CreateEntity(archetype);
        var (a, row) = _world.GetEntity(entity);
        // Values are stored boxed through the untyped column found by the component's registry id.
        foreach (var (component, value) in values)
            a.GetColumnUntyped(_registry.GetId(component))!.SetBoxed(row, value);
        return entity;
    }

    /// <summary>
    /// Adds a temporal edge from owner to strategy whose relation type names the property, so one
    /// owner can carry separate strategies per property, each valid from the given ticks.
    /// </summary>
    private void Strategy(string property, int owner, int strategy, long validFrom) =>
        _world.TemporalEdges.Add(new TemporalEdge
        {
            SourceId = owner, TargetId = strategy, ValidFrom = validFrom,
            TypeId = _world.GetOrRegisterRelType("urn:atlas:vocab:hasStrategy:" + property),
        });

    /// <summary>
    /// A new engine for each query, wired with the shared world, functions and recording store.
    /// </summary>
    private CypherEngine Engine() => new(_world, functionRegistry: _functions, externalStore: _store);

    private List<string> Rows(string cypher) =>
        Engine().Execute(cypher).Data.Select(row => string.Join(",", row.Select(v => v?.ToString() ?? "null"))).ToList();

    [Fact]
    public void Store_backed_series_take_time_windows_and_pushed_filters_and_value_at_reads_history()
    {
        // The store drops the 180-minute row on Timestamp, leaving 3, 8, 200 and 9. It hands
        // r.Value > 5 back as residual, which keeps 8, 200 and 9, and the engine's own r.Value + 0
        // < 100 removes 200.
        Assert.Equal(["8", "9"], Rows(
            "MATCH (n:Pump) UNWIND n.flow AS r WITH r WHERE r.Timestamp >= relative('-1h') AND r.Value > 5 AND r.Value + 0 < 100 RETURN r.Value"));

        // Only one store request is made. Its predicate holds just the two liftable comparisons:
        // the arithmetic one is not pushed.
        var (path, request) = Assert.Single(_store.Calls);
        Assert.Equal("urn:test:binding:flow", path);
        var and = Assert.IsType<AndPredicate>(request.Predicate);
        Assert.Equal(2, and.Children.Count);
        var since = Assert.IsType<ComparePredicate>(and.Children[0]);
        Assert.Equal((PushdownCompareOp.Gte, new FieldRefExpr(["Timestamp"])), (since.Op, since.Left));
        var ticks = Assert.IsType<DateTimeLiteralExpr>(since.Right).Ticks;
        // relative('-1h') is resolved while the query runs, so its ticks lie between a minute
        // before Now minus an hour and the present minus an hour.
        Assert.InRange(ticks, Now.AddHours(-1).AddMinutes(-1).Ticks, DateTime.UtcNow.AddHours(-1).Ticks);
        // The integer literal 5 is pushed as a long literal.
        Assert.Equal(new ComparePredicate(PushdownCompareOp.Gt, new FieldRefExpr(["Value"]), new LongLiteralExpr(5)), and.Children[1]);

        // The first read picks the earlier static value (10), and the read one hour back picks the
        // later one (20).
        Assert.Equal(["10,20"], Rows(
            "MATCH (n:Pump) WITH valueAt(n.setpoint, datetime('2024-03-01T00:00:00Z')) AS march, valueAt(n.setpoint, relative('-1h')) AS recent RETURN march.Value, recent.Value"));
    }

    [Fact]
    public async Task A_calculated_property_recomputes_from_a_bus_change_and_a_reference_follows_it()
    {
        var bus = new PropertyChangeBus();
        var worker = new CalculatedPropertyWorker(_world, _doubledId, [_tempId], bus, _functions);
        // Subscribing before Start and before Publish ensures the recomputed change cannot be
        // emitted before anyone listens.
        await using var emitted = bus.Subscribe(_doubledId, _sensor);
        worker.Start();
        try
        {
            // A writer sets the input column, then publishes the change (as Atlas's BoundColumnWriter does).
            var (sensors, row) = _world.GetEntity(_sensor);
            sensors.Set(row, _tempId, 21.0);
            bus.Publish(new PropertyValueChanged(_sensor, _tempId, Now.Ticks, 21.0) { WorldGeneration = _world.Generation });

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            PropertyValueChanged change;
            // Skips messages that are not PropertyValueChanged. If nothing arrives within 10 s,
            // ReadAsync is cancelled and the test fails.
            while ((change = (await emitted.Reader.ReadAsync(timeout.Token)) as PropertyValueChanged) is null) { }
            // 21.0 × 2 = 42.0, and the emitted change carries the input change's timestamp.
            Assert.Equal((Now.Ticks, 42.0), (change.Timestamp, change.Value));
            Assert.Equal(42.0, sensors.Get<double>(row, _doubledId));
        }
        finally
        {
            // Stopped in finally so the worker does not outlive a failing test.
            await worker.StopAsync();
        }

        // The worker wrote 42 into the doubled column, and Tank level reads it through the
        // reference strategy.
        Assert.Equal(["42,42"], Rows("MATCH (s:Sensor), (t:Tank) RETURN s.doubled, t.level"));
    }

    [Fact]
    public void Comparisons_with_null_treat_two_nulls_as_equal_and_ordering_against_null_as_false()
    {
        // Two nulls compare equal (True), 1 = null is False, null <> 1 is True, and both orderings
        // against null are False.
        Assert.Equal(["True,False,True,False,False"], Rows("RETURN null = null, 1 = null, null <> 1, null < 1, null >= null"));
        // The pump has no "nothing" property, so it reads as null, equals null, and P1 matches.
        Assert.Equal(["P1"], Rows("MATCH (n:Pump) WHERE n.nothing = null RETURN n.name"));
    }

    [Fact]
    public void Or_and_not_push_down_only_when_every_leaf_lifts()
    {
        // All five rows come back, since there is no Timestamp filter. (v < 5 OR v = 9) keeps 3
        // and 9, and both pass NOT v = 50 and v > 1. The third OR is not pushed, because its
        // toString leaf cannot be lifted.
        Assert.Equal(["3", "9"], Rows(
            "MATCH (n:Pump) UNWIND n.flow AS r WITH r WHERE (r.Value < 5 OR r.Value = 9) AND NOT r.Value = 50 AND (r.Value > 1 OR toString(r.Value) = 'x') RETURN r.Value"));

        var and = Assert.IsType<AndPredicate>(Assert.Single(_store.Calls).Request.Predicate);
        var value = new FieldRefExpr(["Value"]);
        Assert.Equal(new AndPredicate([
            new OrPredicate([
                new ComparePredicate(PushdownCompareOp.Lt, value, new LongLiteralExpr(5)),
                new ComparePredicate(PushdownCompareOp.Eq, value, new LongLiteralExpr(9))]),
            new NotPredicate(new ComparePredicate(PushdownCompareOp.Eq, value, new LongLiteralExpr(50)))]), and);
    }

    [Fact]
    public void A_limit_after_an_aggregating_or_distinct_return_counts_returned_rows_not_scanned_ones()
    {
        // All five flow rows are counted, and LIMIT 1 applies to the single returned row, not to
        // the rows scanned.
        Assert.Equal(["5"], Rows("MATCH (n:Pump) UNWIND n.flow AS r RETURN count(r) LIMIT 1"));
        // Of 50, 3, 8, 200 and 9, only 200 is over 100. DISTINCT leaves False and True, and LIMIT
        // 2 keeps both.
        Assert.Equal(["False", "True"], Rows("MATCH (n:Pump) UNWIND n.flow AS r RETURN DISTINCT r.Value > 100 LIMIT 2"));
    }

    /// <summary>
    /// An in-memory store that can filter on its time axis only: it applies the Timestamp
    /// comparisons of a top-level AND and hands every other part of the request back as residual.
    /// </summary>
    private sealed class RecordingStore : IExternalDataStore
    {
        public List<CompoundValue> Rows { get; } = [];
        public List<(string Path, PushdownRequest Request)> Calls { get; } = [];

        public ValueTask<StoreRangeResult> GetRangeAsync(string bindingPath, PushdownRequest request,
            CompoundTypeDescriptor compoundType, CancellationToken ct = default)
        {
            Calls.Add((bindingPath, request));
            // A null predicate gives no parts, a top-level AND gives its children, and anything
            // else is one part.
            var parts = request.Predicate switch
            {
                null => [],
                AndPredicate a => a.Children,
                var p => [p],
            };
            // Only direct Timestamp-versus-datetime-literal comparisons count. Ones nested inside
            // OR or NOT stay in the residual.
            var axis = parts.OfType<ComparePredicate>()
                .Where(c => c is { Left: FieldRefExpr { Path: ["Timestamp"] }, Right: DateTimeLiteralExpr }).ToList();
            var rest = parts.Except(axis).ToList();
            // A row is kept when every axis comparison holds on its Timestamp ticks. With no axis
            // comparisons, All is true and every row is returned.
            var values = Rows.Where(row => axis.All(c => Holds(c.Op,
                ((DateTime)row.GetField("Timestamp")!).Ticks.CompareTo(((DateTimeLiteralExpr)c.Right).Ticks)))).ToList();
            // No remaining parts gives a null residual, one part is returned as it is, and more
            // are wrapped in a new AND. Sort keys, limit and skip are always handed back
            // unapplied.
            var residual = new PushdownResidual(rest.Count switch { 0 => null, 1 => rest[0], _ => new AndPredicate(rest) },
                request.SortKeys, request.Limit, request.Skip);
            return ValueTask.FromResult(new StoreRangeResult(values, residual));
        }

        /// <summary>
        /// Maps the sign of the tick comparison to the operator. Any operator not listed is treated
        /// as not-equal.
        /// </summary>
        private static bool Holds(PushdownCompareOp op, int cmp) => op switch
        {
            PushdownCompareOp.Gt => cmp > 0,
            PushdownCompareOp.Gte => cmp >= 0,
            PushdownCompareOp.Lt => cmp < 0,
            PushdownCompareOp.Lte => cmp <= 0,
            PushdownCompareOp.Eq => cmp == 0,
            _ => cmp != 0,
        };

        public ValueTask<ConnectorRangeResponse> GetRowsetAsync(string bindingPath, PushdownRequest request,
            CancellationToken ct = default) => throw new NotSupportedException("Rowsets are not part of these tests.");
    }
}
