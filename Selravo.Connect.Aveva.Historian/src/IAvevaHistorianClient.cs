/*
 * Declares the asynchronous operations a historian client offers: connection test, tag browsing by
 * filter, history reads between two UTC instants and latest-value reads, with asynchronous
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Connect.Aveva.Historian;

internal interface IAvevaHistorianClient : IAsyncDisposable
{
    Task<AvevaTestConnectResult> TestConnectAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<AvevaTag>> BrowseTagsAsync(string tagFilter, CancellationToken cancellationToken);
    Task<IReadOnlyList<AvevaTvq>> GetHistoryAsync(string tag, DateTime afterUtc, DateTime asOfUtc, CancellationToken cancellationToken);
    /// <summary>
    /// The nullable result lets an implementation return no sample for a tag.
    /// </summary>
    Task<AvevaTvq?> GetLatestAsync(string tag, CancellationToken cancellationToken);
}
