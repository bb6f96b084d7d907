namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Returned by <see
/// cref="IPiWebApiClient.PollStreamUpdatesAsync(string,System.Threading.CancellationToken)"/>
/// — updates buffered since the marker the poll was issued with, plus the
/// marker to poll with next.
/// </summary>
public sealed record PiStreamUpdatesPage(
    IReadOnlyList<PiTvq> Values,
    string NextMarker);
