namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Method names on the Atlas UI hub: subscriptions to instances, instance properties and types,
/// and range reads for the same targets.
/// </summary>
public static class AtlasHubMethods
{
    /// <summary>
    /// Each value equals its member name, so the string sent over the hub matches the method name;
    /// renaming a constant's value breaks callers that invoke by that string.
    /// </summary>
    public const string SubscribeToInstanceProperty = "SubscribeToInstanceProperty";
    public const string SubscribeToInstance = "SubscribeToInstance";
    public const string SubscribeToInstancePropertyOfType = "SubscribeToInstancePropertyOfType";
    public const string SubscribeToInstanceOfType = "SubscribeToInstanceOfType";
    public const string SubscribeToTypeDescription = "SubscribeToTypeDescription";
    public const string GetRangeInstanceProperty = "GetRangeInstanceProperty";
    public const string GetRangeInstance = "GetRangeInstance";
    public const string GetRangeTypeProperty = "GetRangeTypeProperty";
    public const string GetRangeType = "GetRangeType";
}
