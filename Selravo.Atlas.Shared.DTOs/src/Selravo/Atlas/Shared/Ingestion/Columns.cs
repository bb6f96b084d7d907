/*
 * Five typed column records deriving from Column, each carrying a Name, a bool array named Nulls
 * and a typed value array. The integer Key attributes make MessagePack write each record as an
 * array in key order, so renumbering a key changes the wire format.
 */
namespace Selravo.Atlas.Shared.Ingestion;

using MessagePack;

[MessagePackObject]
public sealed record StringColumn(
    [property: Key(0)] string Name,
    [property: Key(1)] bool[] Nulls,
    [property: Key(2)] string[] Values) : Column;

[MessagePackObject]
public sealed record BoolColumn(
    [property: Key(0)] string Name,
    [property: Key(1)] bool[] Nulls,
    [property: Key(2)] bool[] Values) : Column;

/// <summary>
/// Dates are carried as long Ticks rather than DateTime values, so reader and writer must agree on
/// what a tick count means.
/// </summary>
[MessagePackObject]
public sealed record DateTimeColumn(
    [property: Key(0)] string Name,
    [property: Key(1)] bool[] Nulls,
    [property: Key(2)] long[] Ticks) : Column;

[MessagePackObject]
public sealed record FloatColumn(
    [property: Key(0)] string Name,
    [property: Key(1)] bool[] Nulls,
    [property: Key(2)] float[] Values) : Column;

[MessagePackObject]
public sealed record IntColumn(
    [property: Key(0)] string Name,
    [property: Key(1)] bool[] Nulls,
    [property: Key(2)] int[] Values) : Column;
