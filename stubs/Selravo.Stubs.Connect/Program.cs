// Runs the Connect stand-ins as one program, each on its own loopback port, from one JSON data
// file: { "i3x": I3xData, "infoHub": InfoHubData, "piWebApi": PiWebApiData, "canary": CanaryData }
// (a section left out starts no stand-in). Ports: --i3x 4591 --infohub 4592 --pi 4593 --canary 4594.
//   dotnet Selravo.Stubs.Connect.dll data.json [--i3x N] [--infohub N] [--pi N] [--canary N]
// Tests start the same stand-ins in-process (I3xStandIn.StartAsync(data) and so on).
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Selravo.Stubs.Connect;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Selravo.Stubs.Connect <data.json> [--i3x port] [--infohub port] [--pi port] [--canary port]");
    return 2;
}

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
using var doc = JsonDocument.Parse(File.ReadAllText(args[0]));
int Port(string name, int fallback)
{
    var i = Array.IndexOf(args, "--" + name);
    return i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1], CultureInfo.InvariantCulture) : fallback;
}
T? Section<T>(string name) => doc.RootElement.TryGetProperty(name, out var e) ? e.Deserialize<T>(json) : default;

var running = new List<IAsyncDisposable>();
if (Section<I3xData>("i3x") is { } i3x)
{
    var s = await I3xStandIn.StartAsync(i3x, Port("i3x", 4591));
    running.Add(s);
    Console.WriteLine($"i3X stand-in on {s.BaseAddress}");
}
if (Section<InfoHubData>("infoHub") is { } infoHub)
{
    var s = await InfoHubStandIn.StartAsync(infoHub, Port("infohub", 4592));
    running.Add(s);
    Console.WriteLine($"InfoHub stand-in on {s.BaseAddress}");
}
if (Section<PiWebApiData>("piWebApi") is { } pi)
{
    var s = await PiWebApiStandIn.StartAsync(pi, Port("pi", 4593));
    running.Add(s);
    Console.WriteLine($"PI Web API stand-in on {s.BaseAddress}");
}
if (Section<CanaryData>("canary") is { } canary)
{
    var s = await CanaryStandIn.StartAsync(canary, Port("canary", 4594));
    running.Add(s);
    Console.WriteLine($"Canary Views stand-in on {s.BaseAddress}");
}

var stop = new TaskCompletionSource();
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
foreach (var s in running)
    await s.DisposeAsync();
return 0;
