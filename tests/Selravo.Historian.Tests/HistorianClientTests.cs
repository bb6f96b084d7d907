/*
 * Checks the Historian client library against a Historian on a loopback port. Points buffered
 * before InitAsync are sent later on the client's own schedule and can then be read back. The test
 * polls GetDataAsync until both values appear, treating request failures as the dataset not
 * existing yet, then checks that the buffer is empty and the dataset is listed. A 40-second token
 * bounds the whole run.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Historian.Client;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Tests;

public sealed class HistorianClientTests(KestrelHistorianHost host) : IClassFixture<KestrelHistorianHost>
{
    [Fact]
    public async Task The_client_writes_buffered_data_that_it_then_reads_back()
    {
        var config = new ClientConfig { Host = "127.0.0.1", Port = (uint)host.HttpPort, UseTls = false };
        await using var client = new Client.Client(config, "tests", NullLogger.Instance);
        var t0 = DateTime.UtcNow.AddMinutes(-2);

        client.BufferData("ClientJob", "Press/Force", [
            new TVQ { Timestamp = t0, Value = 10.0, Quality = 192 },
            new TVQ { Timestamp = t0.AddSeconds(30), Value = 12.5, Quality = 192 },
        ]);
        // Buffering alone sends nothing: both points still wait in the client.
        Assert.Equal(2, client.BufferCount);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await client.InitAsync("ClientJob", cts.Token);

        // The client sends its buffer on its own schedule (first scan after 10 s); poll until the
        // service holds both points.
        List<double> values = [];
        while (values.Count < 2)
        {
            await Task.Delay(250, cts.Token);
            try
            {
                // A relative start one hour back covers both points, which lie two minutes and
                // ninety seconds back.
                var data = await client.GetDataAsync("ClientJob", ["Press/Force"], relativeStart: "-1h", cancellationToken: cts.Token);
                // Null values are skipped, so only stored samples count toward the two expected.
                values = [.. data.Tags.Single().Data.Where(p => p.Value is not null).Select(p => Convert.ToDouble(p.Value))];
            }
            catch (HttpRequestException)
            {
                // The dataset is created by the first write.
            }
        }

        Assert.Equal([10.0, 12.5], values);
        Assert.Equal(0, client.BufferCount);
        Assert.Contains(await client.GetDatasetsAsync(cts.Token), d => d.Name == "ClientJob");
    }
}
