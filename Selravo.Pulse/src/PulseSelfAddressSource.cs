namespace Selravo.Pulse;

/// <summary>
/// Which source Pulse's own address was drawn from.
/// </summary>
public enum PulseSelfAddressSource
{
    /// <summary>
    /// An operator override.
    /// </summary>
    Override,

    /// <summary>
    /// The operator-set public address.
    /// </summary>
    PublicAddress,

    /// <summary>
    /// The configured bind address.
    /// </summary>
    Bind,

    /// <summary>
    /// The default address, used when no other source resolved.
    /// </summary>
    Fallback,
}
