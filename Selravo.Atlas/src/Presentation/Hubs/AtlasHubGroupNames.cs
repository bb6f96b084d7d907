namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Composes SignalR groups. The composite structure carries (branch, domain)
/// as the first two path segments so any client subscribed to a group can
/// only ever receive publications for records that share the same branch and
/// domain stamps.
/// </summary>
internal static class AtlasHubGroupNames
{
    /// <summary>
    /// Branch and domain always lead the name, so groups from different branch/domain pairs never
    /// share a name. Example: ("main","ops","i1","p1") gives "b:main:d:ops:inst:i1:prop:p1".
    /// </summary>
    public static string InstanceProperty(string branch, string domain, string instanceUri, string propertyUri)
        => $"b:{branch}:d:{domain}:inst:{instanceUri}:prop:{propertyUri}";

    /// <summary>
    /// "cprop" separates compound from plain properties, so the same URI under each kind yields two
    /// distinct groups.
    /// </summary>
    public static string InstanceCompoundProperty(string branch, string domain, string instanceUri, string compoundUri)
        => $"b:{branch}:d:{domain}:inst:{instanceUri}:cprop:{compoundUri}";

    /// <summary>
    /// This name is a prefix of every property group for the instance, but group membership matches
    /// exact names only.
    /// </summary>
    public static string Instance(string branch, string domain, string instanceUri)
        => $"b:{branch}:d:{domain}:inst:{instanceUri}";

    public static string TypeProperty(string branch, string domain, string typeUri, string propertyUri)
        => $"b:{branch}:d:{domain}:type:{typeUri}:prop:{propertyUri}";

    public static string TypeCompoundProperty(string branch, string domain, string typeUri, string compoundUri)
        => $"b:{branch}:d:{domain}:type:{typeUri}:cprop:{compoundUri}";

    /// <summary>
    /// "xprop" keeps composite groups apart from both plain and compound property groups.
    /// </summary>
    public static string InstanceCompositeProperty(string branch, string domain, string instanceUri, string compositeUri)
        => $"b:{branch}:d:{domain}:inst:{instanceUri}:xprop:{compositeUri}";

    public static string TypeCompositeProperty(string branch, string domain, string typeUri, string compositeUri)
        => $"b:{branch}:d:{domain}:type:{typeUri}:xprop:{compositeUri}";

    /// <summary>
    /// "type" in place of "inst" keeps a type and an instance with the same URI in separate groups.
    /// </summary>
    public static string Type(string branch, string domain, string typeUri)
        => $"b:{branch}:d:{domain}:type:{typeUri}";

    /// <summary>
    /// Group for watermark-only listeners on a property. Watermark publishes go here.
    /// </summary>
    public static string WithWatermarks(string baseGroup)
        => baseGroup + ":wm";

    /// <summary>
    /// Group for delta-only listeners on a property. Delta publishes go here.
    /// </summary>
    public static string WithDelta(string baseGroup)
        => baseGroup + ":delta";
}
