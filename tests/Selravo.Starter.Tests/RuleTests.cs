/*
 * Unit tests for the Starter's rules, run without a host: the startup dependency graph, the
 * supervision ladder that suspends a service after repeated quick exits, the two readiness probes,
 * reload validation in ConfigService, and the launch helpers. The time-dependent rules take a
 * TimeProvider, so ManualClock replaces the clock and each test moves Now forward by exactly the
 * span a rule names.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;
using Selravo.Starter.Config.Migration;
using Selravo.Starter.Services;
using Selravo.Starter.Services.Abstractions;
using Selravo.Starter.Services.Historian;
using Selravo.Starter.Startup;

namespace Selravo.Starter.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// A TimeProvider whose time changes only when a test adds to Now, so a window's edge can be
    /// hit exactly.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Serialising and reparsing hands ReadServices a freshly parsed services document; each record
    /// becomes a DesiredService with its stack passed for both stack arguments and empty settings.
    /// </summary>
    private static IReadOnlyList<DesiredService> Desired(JsonObject services) =>
        DocumentProjection.ReadServices(JsonNode.Parse(new JsonObject { ["services"] = services }.ToJsonString())!.AsObject())
            .Select(r => new DesiredService(r.Id, r.Stack, r.Stack, r.Type, r.Name, r.Enabled, new JsonObject(), r.DependsOn))
            .ToList();

    [Fact]
    public void The_startup_graph_takes_each_dependency_as_written_and_refuses_unknown_parents_and_cycles()
    {
        // Dependencies are written two ways here: as a bare service id, and as an object that
        // spells out the condition, probe, timeout and what to do when the parent stops.
        var graph = StartupGraph.Build(Desired(new JsonObject
        {
            ["a"] = new JsonObject(),
            ["b"] = new JsonObject { ["dependsOn"] = new JsonArray("a") },
            ["c"] = new JsonObject
            {
                ["dependsOn"] = new JsonArray(new JsonObject
                {
                    ["service"] = "b", ["condition"] = "stable", ["probe"] = "PortOpen", ["timeoutSeconds"] = 5, ["onParentStop"] = "Suspend"
                })
            },
        }));

        Assert.True(graph.IsSuccess);
        Assert.Empty(graph.Value.GetParents("a"));
        // A bare id takes the defaults: Started, ProcessStableForT, the default timeout and Keep.
        Assert.Equal([new DependencyEdge("a", DependencyCondition.Started, ReadinessProbeKind.ProcessStableForT, DocumentProjection.DefaultDependencyTimeout, OnParentStopAction.Keep)],
            graph.Value.GetParents("b"));
        // The object form is read field by field, with timeoutSeconds 5 becoming a five-second
        // TimeSpan.
        Assert.Equal([new DependencyEdge("b", DependencyCondition.Stable, ReadinessProbeKind.PortOpen, TimeSpan.FromSeconds(5), OnParentStopAction.Suspend)],
            graph.Value.GetParents("c"));

        var unknown = StartupGraph.Build(Desired(new JsonObject { ["a"] = new JsonObject { ["dependsOn"] = new JsonArray("zz") } }));
        // A parent id that names no service is an error keyed Config.UnknownDependency.
        Assert.Equal("Config.UnknownDependency", unknown.Error.Key);

        var cycle = StartupGraph.Build(Desired(new JsonObject
        {
            ["a"] = new JsonObject { ["dependsOn"] = new JsonArray("c") },
            ["b"] = new JsonObject { ["dependsOn"] = new JsonArray("a") },
            ["c"] = new JsonObject { ["dependsOn"] = new JsonArray("b") },
            ["d"] = new JsonObject { ["dependsOn"] = new JsonArray("d") },
        }));
        Assert.Equal("Config.DependencyCycle", cycle.Error.Key);
        // The message spells out the cycle found, starting and ending on the same service; a
        // service that depends on itself forms a cycle on its own.
        Assert.Contains("a -> c -> b -> a", cycle.Error.Message);
        Assert.Equal("Config.DependencyCycle", StartupGraph.Build(Desired(new JsonObject { ["d"] = new JsonObject { ["dependsOn"] = new JsonArray("d") } })).Error.Key);
    }

    [Fact]
    public void Quick_exits_climb_the_ladder_to_suspension_a_late_exit_starts_it_again_and_a_reset_clears_it()
    {
        var clock = new ManualClock();
        var ladder = new SupervisionTracker(clock);
        // One quick run: a start, one second of time, an exit; it returns whether that exit
        // suspended the service.
        bool QuickExit() { ladder.RecordStartAttempt("s"); clock.Now += TimeSpan.FromSeconds(1); return ladder.RecordExit("s"); }

        // With SuspendAfter as N, the first N - 1 quick exits leave the service unsuspended.
        for (var i = 1; i < SupervisionTracker.SuspendAfter; i++)
            Assert.False(QuickExit());

        // An exit after the quick-exit window counts as the first of a new run.
        ladder.RecordStartAttempt("s");
        // Advancing by exactly QuickExitWindow makes the exit late, so the window's end counts as
        // outside it and the count starts again at one.
        clock.Now += SupervisionTracker.QuickExitWindow;
        Assert.False(ladder.RecordExit("s"));
        // From that one, N - 2 more quick exits stay below N, and the next one, the Nth of the new
        // run, suspends; the ladder is kept per service id, so other is untouched.
        for (var i = 2; i < SupervisionTracker.SuspendAfter; i++)
            Assert.False(QuickExit());
        Assert.True(QuickExit());
        Assert.True(ladder.IsSuspended("s"));
        Assert.False(ladder.IsSuspended("other"));

        // A reset lifts the suspension and clears the count, so one quick exit afterwards does not
        // suspend again.
        ladder.ResetSupervision("s");
        Assert.False(ladder.IsSuspended("s"));
        Assert.False(QuickExit());
    }

    [Fact]
    public void Readiness_is_started_once_running_stable_after_the_stable_period_and_port_open_only_with_a_listener()
    {
        var clock = new ManualClock();
        var running = false;
        var started = clock.Now;
        // The probe reads whether the service runs and when it started through the two delegates,
        // and reads the time from the clock.
        var probe = new ProcessStableForT(_ => running, _ => started, clock);

        Assert.False(probe.IsReady("s", DependencyCondition.Started));
        running = true;
        // Started needs only a running process; Stable also needs DefaultStablePeriod to have
        // passed since the start, and exactly that period is enough.
        Assert.True(probe.IsReady("s", DependencyCondition.Started));
        Assert.False(probe.IsReady("s", DependencyCondition.Stable));
        clock.Now += ProcessStableForT.DefaultStablePeriod;
        Assert.True(probe.IsReady("s", DependencyCondition.Stable));

        // PortOpen looks up the service's route and asks whether it is open; with an open route
        // even Stable is ready, while a service with no route is not ready even for Started.
        var port = new PortOpen(id => id == "routed" ? "http://localhost:4511" : null, route => route == "http://localhost:4511");
        Assert.True(port.IsReady("routed", DependencyCondition.Stable));
        Assert.False(port.IsReady("unrouted", DependencyCondition.Started));
    }

    [Fact]
    public async Task A_services_config_edit_that_fails_validation_is_refused_and_the_loaded_one_kept()
    {
        // A temporary folder holds the watched services.config and is deleted in finally, after
        // the service is disposed at the end of the try block.
        var folder = Directory.CreateTempSubdirectory("selravo-starter-rules-").FullName;
        try
        {
            var path = Path.Combine(folder, "services.config");
            // Builds a valid document in which only a's dependsOn varies; x has a type the
            // registry does not know.
            JsonObject Document(JsonNode aDependsOn) => new()
            {
                ["version"] = ReleaseVersion.Current.ToString(),
                ["stacks"] = new JsonObject { ["stk_1"] = new JsonObject { ["name"] = "Plant" } },
                ["services"] = new JsonObject
                {
                    ["a"] = new JsonObject { ["type"] = "Selravo.Historian", ["stack"] = "stk_1", ["dependsOn"] = aDependsOn },
                    ["b"] = new JsonObject { ["type"] = "Selravo.Historian", ["stack"] = "stk_1", ["dependsOn"] = new JsonArray("a") },
                    ["x"] = new JsonObject { ["type"] = "Selravo.Nothing", ["stack"] = "stk_1" },
                }
            };
            File.WriteAllText(path, Document(new JsonArray()).ToJsonString());

            var configuration = new ConfigurationBuilder().AddInMemoryCollection([new("Config", folder)]).Build();
            var logger = new Recorder();
            using var service = new ConfigService(logger, configuration, new ServiceModuleRegistry(StandIns.Modules), Array.Empty<IPluginSchemaMigrations>());
            // The unknown type is left out of the desired set rather than failing the load, so two
            // services remain.
            await StarterHost.Eventually(() => service.GetDesiredSet().Count == 2, "loaded (the unknown type left out)");

            // a now depends on b while b depends on a, a cycle that must be logged as an error
            // after the reload.
            File.WriteAllText(path, Document(new JsonArray("b")).ToJsonString());
            configuration.Reload();
            await StarterHost.Eventually(() => logger.Errors.Any(e => e.Contains("DependencyCycle") || e.Contains("cycle")), "cycle refused");

            // The refused edit leaves the earlier set in force, in which a has no dependencies.
            Assert.Empty(service.GetDesiredSet().Single(d => d.Id == "a").DependsOn);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    private sealed class Recorder : ILogger<ConfigService>
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Errors = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only errors and above are kept, and the concurrent queue lets the test poll it while
            // the service logs.
            if (logLevel >= LogLevel.Error)
                Errors.Enqueue(formatter(state, exception));
        }
    }

    [Fact]
    public void A_launch_finds_the_program_on_this_system_and_passes_the_config_as_arguments()
    {
        // The config is flattened to --path=value arguments, with colons between keys and array
        // indices used as keys; null and empty values are left out and true is written in lower
        // case.
        Assert.Equal(["--A:B=1", "--A:C:0=x", "--A:C:1=y", "--F=true"],
            LaunchHelpers.BuildArguments("""{"A":{"B":1,"C":["x","y"]},"D":null,"E":"","F":true}"""));

        Assert.Equal("http://localhost:4511", LaunchHelpers.NormalizeRoute(new KestrelConfig
            { Endpoints = new() { Http = new() { Url = "http://0.0.0.0:4511/" } } }));
        Assert.Equal("https://localhost:4512", LaunchHelpers.NormalizeRoute(new KestrelConfig
            { Endpoints = new() { Https = new() { Url = "https://+:4512" } } }));
        Assert.Null(LaunchHelpers.NormalizeRoute(new KestrelConfig()));

        // An installed layout written the Windows way: no .exe here, and the .dll when there is no apphost.
        var folder = Directory.CreateTempSubdirectory("selravo-starter-launch-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "Selravo.Thing.dll"), "");
            // A Windows-style path, relative to the test's base directory, to an .exe that does
            // not exist.
            var relative = Path.GetRelativePath(AppContext.BaseDirectory, folder).Replace('/', '\\') + @"\Selravo.Thing.exe";
            // With no .exe there, the .dll of the same name is taken; the other path given does
            // not exist either.
            Assert.Equal(Path.Combine(folder, "Selravo.Thing.dll"), LaunchHelpers.ResolveExePath(new LaunchDescriptor(relative, @"..\nowhere\Selravo.Thing.exe")));
            File.WriteAllText(Path.Combine(folder, "Selravo.Other"), "");
            // A file with no extension is found as the program itself.
            Assert.Equal(Path.Combine(folder, "Selravo.Other"), LaunchHelpers.ResolveExePath(new LaunchDescriptor(relative.Replace("Thing", "Other"), "")));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
