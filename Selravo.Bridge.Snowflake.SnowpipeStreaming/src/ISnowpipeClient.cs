namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>The Snowpipe Streaming calls the egress writer makes: append rows to their channels.</summary>
internal interface ISnowpipeClient : IAsyncDisposable
{
    /// <summary>Appends the rows, grouped by channel, opening each channel on first use.</summary>
    Task AppendRowsAsync(SnowpipeConnectionSettings connection, IReadOnlyList<SnowpipeRow> rows, CancellationToken ct);
}
