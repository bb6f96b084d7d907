using Selravo.Historian.Shared;

namespace Selravo.Historian.App;

/// <summary>
/// Request body carrying a dataset's name and its purge and late-data
/// settings.
/// </summary>
public sealed record DatasetMutationRequest(
    string Name,
    ushort PurgeAge,
    ushort PurgeSize,
    uint LateDataTolerance,
    ushort LateDataAge)
{
    /// <summary>
    /// Lift the request into a <see cref="DatasetPatch"/> for the given name.
    /// </summary>
    public DatasetPatch ToPatch(string name)
        => new()
        {
            Name = name,
            PurgeAge = PurgeAge,
            PurgeSize = PurgeSize,
            LateDataTolerance = LateDataTolerance,
            LateDataAge = LateDataAge
        };
}
