namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// SASL mechanisms supported by the Kafka bridge.
/// Maps to librdkafka's sasl.mechanism configuration values.
/// </summary>
public enum KafkaSaslMechanism
{
    /// <summary>
    /// PLAIN - simple username/password authentication.
    /// Credentials are sent in cleartext (use with SSL).
    /// </summary>
    Plain,

    /// <summary>
    /// SCRAM-SHA-256 - challenge/response with SHA-256.
    /// More secure than PLAIN, doesn't transmit password.
    /// </summary>
    ScramSha256,

    /// <summary>
    /// SCRAM-SHA-512 - challenge/response with SHA-512.
    /// Stronger variant of SCRAM, recommended for new deployments.
    /// </summary>
    ScramSha512,

    /// <summary>
    /// GSSAPI - Kerberos authentication.
    /// Enterprise authentication using Active Directory or MIT Kerberos.
    /// </summary>
    Gssapi,

    /// <summary>
    /// OAUTHBEARER - OAuth 2.0 bearer token authentication.
    /// Modern token-based auth, requires external token provider.
    /// </summary>
    OAuthBearer
}
