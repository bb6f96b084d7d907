namespace Selravo.Bridge.Api;

/// <summary>
/// A type's instances as listed for the pickers: the items collected, the total Atlas reports,
/// and whether the list stops short of that total.
/// </summary>
public sealed record AtlasLookupInstancesResult(IReadOnlyList<AtlasLookupInstance> Items, int Total, bool Truncated);
