namespace Selravo.Pulse;

/// <summary>
/// Which source the reported code-flow address was drawn from.
/// </summary>
public enum PulsePublicAddressSource
{
    /// <summary>
    /// The operator-set public address.
    /// </summary>
    PublicAddress,

    /// <summary>
    /// The origin of the current request.
    /// </summary>
    Request,
}
