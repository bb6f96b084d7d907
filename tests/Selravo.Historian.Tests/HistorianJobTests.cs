using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selravo.Historian.Tests;

public sealed class HistorianJobTests(HistorianHost host) : IClassFixture<HistorianHost>
{
    private readonly HttpClient _client = host.CreateClient();

    [Fact]
    public async Task Data_written_to_a_new_dataset_is_read_back_over_a_relative_window()
    {
        var now = DateTime.UtcNow;
        var body = new Dictionary<string, object[]>
        {
            ["Line1.Temperature"] =
            [
                new { t = now.AddMinutes(-3), v = 20.5, q = 192 },
                new { t = now.AddMinutes(-2), v = 21.0, q = 192 },
            ],
        };

        var write = await _client.PostAsJsonAsync("/api/datasets/Plant/data", body);
        Assert.Equal(HttpStatusCode.OK, write.StatusCode);
        Assert.Equal(2, (await write.Content.ReadFromJsonAsync<JsonObject>())!["a"]!.GetValue<int>());

        var read = await _client.GetFromJsonAsync<JsonObject>("/api/datasets/Plant/data/Line1.Temperature?relativeStart=-1h");
        // The window opens with the value in force before it: here none was ever written.
        var values = read!["d"]!.AsArray().Where(p => p!["v"] is not null).Select(p => p!["v"]!.GetValue<double>()).ToList();
        Assert.Equal([20.5, 21.0], values);

        var datasets = await _client.GetStringAsync("/api/datasets");
        Assert.Contains("Plant", datasets);
    }

    [Fact]
    public async Task Reading_a_tag_of_an_unknown_dataset_is_not_found()
    {
        var read = await _client.GetAsync("/api/datasets/NoSuchDataset/data/Nothing?relativeStart=-1h");

        Assert.Equal(HttpStatusCode.NotFound, read.StatusCode);
    }
}
