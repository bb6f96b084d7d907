namespace Selravo.Pulse;

/// <summary>
/// Which source the JWT issuer was resolved from.
/// </summary>
public enum PulseIssuerSource
{
    /// <summary>The operator-set <c>Auth:PublicAddress</c> (highest precedence).</summary>
    PublicAddress,

    /// <summary>The <c>Kestrel:Endpoints:Https:Url</c> listener binding.</summary>
    Listener,

    /// <summary>
    /// The default issuer, used when neither <c>Auth:PublicAddress</c> nor the listener resolved.
    /// </summary>
    Fallback,
}
