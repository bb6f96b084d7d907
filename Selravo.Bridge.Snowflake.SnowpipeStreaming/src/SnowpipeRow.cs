/*
 * Pairs a channel name with one row's serialized JSON bytes.
 */
namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

internal readonly record struct SnowpipeRow(string ChannelName, byte[] Json);
