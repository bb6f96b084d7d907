namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Security protocols supported by Kafka.
/// Maps to librdkafka's security.protocol configuration values.
/// </summary>
public enum KafkaSecurityProtocol
{
    /// <summary>
    /// PLAINTEXT - No encryption, no authentication.
    /// Data sent in cleartext. Use only for development or trusted networks.
    /// </summary>
    Plaintext,

    /// <summary>
    /// SSL - TLS encryption without SASL authentication.
    /// Provides encryption but no identity verification.
    /// </summary>
    Ssl,

    /// <summary>
    /// SASL_PLAINTEXT - SASL authentication without encryption.
    /// Credentials sent in cleartext. Use only on trusted networks.
    /// </summary>
    SaslPlaintext,

    /// <summary>
    /// SASL_SSL - SASL authentication with TLS encryption.
    /// Recommended for production environments.
    /// </summary>
    SaslSsl
}
