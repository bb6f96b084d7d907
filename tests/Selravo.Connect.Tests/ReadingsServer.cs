using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Selravo.Connect.Tests;

/// <summary>
/// The test's own small JSON endpoint on a loopback port: <c>GET /readings</c> answers the readings
/// added so far as a root array of <c>{ t, speed, line }</c>, and remembers each query string.
/// </summary>
public sealed class ReadingsServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly List<object> _readings = [];

    public int Port { get; } = Loopback.FreePort();
    public ConcurrentQueue<IQueryCollection> Queries { get; } = new();
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public ReadingsServer()
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.UseUrls(BaseUrl);
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.MapGet("/", () => Results.Ok());
        _app.MapGet("/readings", (HttpContext ctx) =>
        {
            Queries.Enqueue(ctx.Request.Query);
            lock (_readings) return Results.Json(_readings.ToArray());
        });
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public void Add(DateTime t, double speed, string line)
    {
        lock (_readings) _readings.Add(new { t = t.ToString("o"), speed, line });
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
