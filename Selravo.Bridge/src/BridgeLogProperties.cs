using System.Collections.Generic;

namespace Selravo.Bridge;

/// <summary>The structured-log property names Bridge enriches control-API and job logging with.</summary>
internal static class BridgeLogProperties
{
    /// <summary>The id of the instance a control op targets.</summary>
    public const string InstanceId = "InstanceId";

    /// <summary>The configured instance name a control op targets.</summary>
    public const string InstanceName = "InstanceName";

    /// <summary>The two instance-identity properties enriching an instance-scoped log.</summary>
    public static IReadOnlyDictionary<string, string> Identity(string id, string name) => new Dictionary<string, string>
    {
        [InstanceId] = id,
        [InstanceName] = name
    };
}
