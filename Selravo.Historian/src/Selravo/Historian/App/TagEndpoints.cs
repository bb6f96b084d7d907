/*
 * Request bodies for the tag batch update and batch delete routes; the update route merges the
 * fields onto each named tag before sending its update command.
 */
namespace Selravo.Historian.App;

public sealed class TagBatchUpdateRequest
{
    public List<string> Tagnames { get; set; } = new();
    public TagFieldsInput Fields { get; set; } = new();
}

public sealed class TagBatchDeleteRequest
{
    public List<string> Tagnames { get; set; } = new();
}

/// <summary>
/// A null property keeps the tag's current value when merged, and a tag's name and last value
/// cannot be set here.
/// </summary>
public sealed class TagFieldsInput
{
    public string? Description { get; set; }
    public string? Format { get; set; }
    public string? DataType { get; set; }
    public Dictionary<short, string>? Uom { get; set; }
    public Dictionary<string, string>? Fields { get; set; }
}
