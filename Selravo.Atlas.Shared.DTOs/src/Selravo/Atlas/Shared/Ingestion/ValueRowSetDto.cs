using MessagePack;

namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Output DTO for an incremental pull of new value rows. <c>InstanceUris</c> lists the instances,
/// <c>Rows</c> carries the value rows, <c>Watermarks</c> holds the per-row watermarks and <c>T</c>
/// is the caught-up time. <c>Anchors</c> and <c>Present</c> are optional per-row arrays.
/// </summary>
[MessagePackObject]
public sealed record ValueRowSetDto(
    [property: Key(0)] string[] InstanceUris,
    [property: Key(1)] CompoundRowSet Rows,
    [property: Key(2)] long[] Watermarks,
    [property: Key(3)] long T,
    [property: Key(4)] long[]? Anchors = null,
    [property: Key(5)] bool[]? Present = null
);
