namespace Selravo.Pulse.Domain.Instances;

/// <summary>
/// The reserved instance-ID prefix that marks an id a Pulse created for its own local position.
/// </summary>
public static class LocalInstanceId
{
    /// <summary>The reserved prefix that marks a local id.</summary>
    public const string Prefix = "local:";

    /// <summary>The reserved id for an instance — <c>local:{instance}</c>.</summary>
    public static string For(string instanceId) => Prefix + instanceId;

    /// <summary>True when <paramref name="id"/> starts with the reserved local prefix.</summary>
    public static bool IsLocal(string? id) => id is not null && id.StartsWith(Prefix, StringComparison.Ordinal);
}
