/*
 * Builds the pair of log property entries, InstanceId and InstanceName, that identify one
 * collector instance.
 */
namespace Selravo.Collector;

internal static class CollectorLogProperties
{
    public const string InstanceId = "InstanceId";
    public const string InstanceName = "InstanceName";

    public static IReadOnlyDictionary<string, string> Identity(string id, string name) =>
        new Dictionary<string, string>
        {
            [InstanceId] = id,
            [InstanceName] = name,
        };
}
