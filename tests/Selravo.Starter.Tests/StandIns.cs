using Selravo.Starter.Services.Abstractions;
using Selravo.Starter.Services.Atlas;
using Selravo.Starter.Services.Bridge;
using Selravo.Starter.Services.Collector;
using Selravo.Starter.Services.Connect;
using Selravo.Starter.Services.Explorer;
using Selravo.Starter.Services.Historian;
using Selravo.Starter.Services.Pulse;

namespace Selravo.Starter.Tests;

/// <summary>
/// Small shell programs laid at every module's installed path (relative to the test's folder, as
/// the Starter resolves it), so that the Starter supervises these instead of the real services.
/// A stand-in reads its config values from the <c>--Key=value</c> arguments the Starter passes:
/// <c>Logs</c> names a file it notes its pid in on each start, <c>Data</c> picks its behaviour
/// (<c>crash</c>: exits with 3 soon after each start; <c>crash-once</c>: only on its first start;
/// anything else: runs until the Starter's stop line arrives on stdin).
/// </summary>
public sealed class StandIns : IDisposable
{
    private const string Script = """
        #!/bin/sh
        mode=; log=
        for a in "$@"; do
          case "$a" in
            --Data=*|--data=*) mode=${a#*=} ;;
            --Logs=*|--logs=*) log=${a#*=} ;;
          esac
        done
        [ -n "$log" ] && echo "$$" >> "$log"
        case "$mode" in
          crash) sleep 1; exit 3 ;;
          crash-once) if [ ! -e "$log.crashed" ]; then : > "$log.crashed"; sleep 1; exit 3; fi ;;
        esac
        echo "stand-in $$ up"
        read -r line
        echo "stand-in $$ stopping"
        """;

    public static readonly IServiceModule[] Modules =
    [
        new HistorianModule(), new CollectorModule(), new ExplorerModule(), new PulseModule(),
        new AtlasModule(), new ConnectorModule(), new BridgeModule()
    ];

    private readonly List<string> _folders = [];

    public StandIns()
    {
        foreach (var module in Modules)
        {
            var path = PathOf(module);
            var folder = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(folder))
                _folders.Add(folder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, Script.ReplaceLineEndings("\n") + "\n");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>The installed path of a module on this system (no <c>.exe</c>, <c>/</c> separators).</summary>
    public static string PathOf(IServiceModule module)
    {
        var relative = module.Launch!.Release.Replace('\\', '/');
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relative[..^".exe".Length]));
    }

    public void Dispose()
    {
        foreach (var folder in _folders)
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
    }
}

[CollectionDefinition(Name)]
public sealed class StarterCollection : ICollectionFixture<StandIns>
{
    /// <summary>Every test that runs the Starter: one at a time (they share environment variables).</summary>
    public const string Name = "Starter";
}
