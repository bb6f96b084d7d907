using System.Collections.Generic;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// The secret-bearing keys of a settings document: the schema's own <c>Password</c> fields
/// (<see cref="SecretFields.KeysOf"/>) plus the well-known substituted-secret keys
/// <see cref="HostSettingsEndpoints.WellKnownSecretKeys"/>, at any depth.
/// Redact blanks every <b>scalar</b> whose key is in the set. <see cref="Objects"/> names the object fields
/// whose subtree holds a secret.
/// </summary>
public sealed class SecretKeys(IEqualityComparer<string> comparer) : HashSet<string>(comparer)
{
    /// <summary>
    /// The field ids of the objects whose subtree holds a secret, at any depth.
    /// </summary>
    public HashSet<string> Objects { get; } = new(comparer);

    /// <summary>
    /// Hides HashSet.UnionWith for SecretKeys arguments so the object ids are merged too; a call
    /// through the base type merges only the keys.
    /// </summary>
    public void UnionWith(SecretKeys other)
    {
        base.UnionWith(other);
        Objects.UnionWith(other.Objects);
    }
}
