/*
 * Maps between the storage TagInfo and the shared Tag shape, in both directions.
 */
using Selravo.Historian.Shared;
using Selravo.Storage;

namespace Selravo.Historian.Application.Tags;

internal static class TagInfoExtensions
{
    /// <summary>
    /// Last is set only when LastTimestamp has a value, and a missing LastQuality then becomes its
    /// type's default value.
    /// </summary>
    internal static Tag From(TagInfo tagInfo) =>
        new Tag
        {
            Name = tagInfo.Name,
            Description = tagInfo.Description,
            Format = tagInfo.Format,
            UOM = tagInfo.UOM,
            Fields = tagInfo.Fields,
            DataType = tagInfo.DataType,
            Last = tagInfo.LastTimestamp is not null
                ? new TagLastValue
                {
                    Timestamp = tagInfo.LastTimestamp.Value,
                    Value = tagInfo.LastValue,
                    Quality = tagInfo.LastQuality.GetValueOrDefault(),
                    ValueString = tagInfo.LastStringValue
                }
                : null
        };

    /// <summary>
    /// Type is always Instance, and last-value data is not carried over, so any Last on the
    /// incoming Tag is dropped.
    /// </summary>
    internal static TagInfo From(Tag tag) =>
        new TagInfo
        {
            Type = TagType.Instance,
            Name = tag.Name,
            Description = tag.Description,
            Format = tag.Format,
            UOM = tag.UOM,
            Fields = tag.Fields,
            DataType = tag.DataType,
        };
}
