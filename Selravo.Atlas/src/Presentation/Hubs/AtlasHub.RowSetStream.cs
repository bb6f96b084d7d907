/*
 * Turns an in-memory sequence of row sets into an async stream for the hub, yielding each row in
 * order until cancellation.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Presentation.Hubs;

public sealed partial class AtlasHub : Hub
{
    private static async IAsyncEnumerable<ValueRowSetDto> Stream(
        IEnumerable<ValueRowSetDto> rows,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await Task.CompletedTask;
        foreach (var row in rows)
        {
            // Checked before every row, so cancelling stops the stream before the next row is
            // sent.
            ct.ThrowIfCancellationRequested();
            yield return row;
        }
    }
}
