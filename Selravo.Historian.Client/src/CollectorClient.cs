/*
 * Reads from one dataset through a wrapped client, exposing that client's buffer count and the
 * newest value for a single tag.
 */
using System;
using System.Threading.Tasks;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Client;

public sealed class CollectorClient(Client client, string dataset)
{
    private readonly Client _client = client;
    private readonly string _dataset = dataset;

    public long Buffer => _client.BufferCount;

    public async Task<TVQ> GetLastAsync(string tagname)
    {
        var response = await _client.GetDataAsync(_dataset, [tagname]);
        // Uses the first entry of the only requested tag; with no entries, default TVQ is
        // returned.
        return response.Tags[0].Data.Count is not 0 ? response.Tags[0].Data[0] : default;
    }
}
