/*
 * Defines the compression choices and an immutable snapshot of every producer-relevant Kafka
 * setting. FromOptions copies the live options into the record, and the record's value equality
 * decides whether the cached producer is reused or rebuilt. The record's text form redacts its
 * secret values.
 */
namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Compression codec for produced messages.
/// </summary>
public enum KafkaCompression
{
    /// <summary>
    /// None comes first, so a default KafkaCompression means no compression.
    /// </summary>
    None, Gzip, Snappy, Lz4, Zstd
}

/// <summary>
/// Immutable snapshot of the Kafka client-relevant configuration. Used as a
/// session cache key: two configs that produce the same snapshot share a producer,
/// any difference forces a rebuild.
/// </summary>
internal
sealed record KafkaConnectionSettings(
    string BootstrapServers,
    KafkaSecurityProtocol SecurityProtocol,
    KafkaSaslMechanism SaslMechanism,
    string? SaslUsername,
    string? SaslPassword,
    string? ClientId,
    string? SslCaLocation,
    string? SslCertificateLocation,
    string? SslKeyLocation,
    string? SslKeyPassword,
    bool SkipSslVerification,
    string? SaslKerberosServiceName,
    string? SaslKerberosPrincipal,
    string? SaslKerberosKeytab,
    string? OauthTokenEndpointUrl,
    string? OauthClientId,
    string? OauthClientSecret,
    string? OauthScope,
    string? OauthExtensions,
    int LingerMs,
    int BatchSize,
    KafkaCompression Compression,
    bool EnableIdempotence,
    TimeSpan MessageTimeout)
    {
    /// <summary>
    /// A record's ToString calls PrintMembers, so defining it here replaces the default member
    /// listing and shows SaslPassword, SslKeyPassword and OauthClientSecret as [redacted]; equality
    /// still compares the real values. A new positional member must be added here by hand, or it
    /// will be missing from the text.
    /// </summary>
    private
    bool PrintMembers (System.Text.StringBuilder builder)
        {
        builder.Append($"BootstrapServers = {BootstrapServers}, SecurityProtocol = {SecurityProtocol}, SaslMechanism = {SaslMechanism}, SaslUsername = {SaslUsername}, ");
        builder.Append($"SaslPassword = [redacted], ClientId = {ClientId}, SslCaLocation = {SslCaLocation}, SslCertificateLocation = {SslCertificateLocation}, ");
        builder.Append($"SslKeyLocation = {SslKeyLocation}, SslKeyPassword = [redacted], SkipSslVerification = {SkipSslVerification}, SaslKerberosServiceName = {SaslKerberosServiceName}, ");
        builder.Append($"SaslKerberosPrincipal = {SaslKerberosPrincipal}, SaslKerberosKeytab = {SaslKerberosKeytab}, OauthTokenEndpointUrl = {OauthTokenEndpointUrl}, OauthClientId = {OauthClientId}, ");
        builder.Append($"OauthClientSecret = [redacted], OauthScope = {OauthScope}, OauthExtensions = {OauthExtensions}, LingerMs = {LingerMs}, ");
        builder.Append($"BatchSize = {BatchSize}, Compression = {Compression}, EnableIdempotence = {EnableIdempotence}, MessageTimeout = {MessageTimeout}");
        // Returning true tells ToString that members were written, so it adds a space before the
        // closing brace.
        return true;
        }

    /// <summary>
    /// Snapshot the client-relevant settings from a live configuration.
    /// </summary>
    public static KafkaConnectionSettings FromOptions (KafkaEgressOptions options)
        => new(options.BootstrapServers,
            options.SecurityProtocol, options.SaslMechanism, options.SaslUsername, options.SaslPassword, options.ClientId,
            options.SslCaLocation, options.SslCertificateLocation, options.SslKeyLocation, options.SslKeyPassword, options.SkipSslVerification,
            options.SaslKerberosServiceName, options.SaslKerberosPrincipal, options.SaslKerberosKeytab, options.OauthTokenEndpointUrl, options.OauthClientId, options.OauthClientSecret, options.OauthScope, options.OauthExtensions,
            options.LingerMs, options.BatchSize, options.Compression, options.EnableIdempotence, options.MessageTimeout);
    }
