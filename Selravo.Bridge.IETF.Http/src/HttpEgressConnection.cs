/*
 * Holds a value copy of the HTTP egress settings, including endpoint, authentication, retry, TLS
 * certificate, proxy and request-signing fields, so that two sets of settings can be compared with
 * record value equality. FromOptions builds the copy from an options object, and ToString prints
 * it with secret values masked.
 */
using System;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// Immutable equality projection of <see cref="HttpEgressOptions"/> (no credentials in <see cref="ToString"/>).
/// </summary>
internal sealed record HttpEgressConnection(
    string BaseUrl,
    TimeSpan RequestTimeout,
    bool IgnoreSslErrors,
    HttpEgressAuthType AuthType,
    string Token,
    string Username,
    string Password,
    string ApiKeyHeader,
    string ApiKeyQueryParam,
    string ApiKeyValue,
    string TokenUrl,
    string ClientId,
    string ClientSecret,
    string Scope,
    int MaxAttempts,
    TimeSpan InitialBackoff,
    string ServerCaCertificatePath,
    string ClientCertificatePath,
    string ClientCertificateKeyPath,
    string ClientCertificatePassword,
    string ProxyUrl,
    string ProxyUsername,
    string ProxyPassword,
    HttpSigningAlgorithm SigningAlgorithm,
    string SigningSecret,
    string SignatureHeader,
    string SignaturePrefix,
    HttpSignatureEncoding SignatureEncoding)
{
    /// <summary>
    /// Copies each option into the positional constructor in declaration order. Many neighbouring
    /// parameters are strings, so a reordered argument still compiles but puts values in the wrong
    /// properties. Two copies made from options with the same values compare equal, because record
    /// equality compares every positional property.
    /// </summary>
    public static HttpEgressConnection FromOptions(HttpEgressOptions options) =>
        new(
            options.BaseUrl,
            options.RequestTimeout,
            options.IgnoreSslErrors,
            options.AuthType,
            options.Token,
            options.Username,
            options.Password,
            options.ApiKeyHeader,
            options.ApiKeyQueryParam,
            options.ApiKeyValue,
            options.TokenUrl,
            options.ClientId,
            options.ClientSecret,
            options.Scope,
            options.MaxAttempts,
            options.InitialBackoff,
            options.ServerCaCertificatePath,
            options.ClientCertificatePath,
            options.ClientCertificateKeyPath,
            options.ClientCertificatePassword,
            options.ProxyUrl,
            options.ProxyUsername,
            options.ProxyPassword,
            options.SigningAlgorithm,
            options.SigningSecret,
            options.SignatureHeader,
            options.SignaturePrefix,
            options.SignatureEncoding);

    /// <summary>
    /// Replaces the record's default ToString, which would print every property. Seven values print
    /// as [redacted]: Token, Password, ApiKeyValue, ClientSecret, ClientCertificatePassword,
    /// ProxyPassword and SigningSecret. Usernames, paths and URLs print in plain text. The text is
    /// written by hand, so a newly added property does not appear in it until it is added here.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HttpEgressConnection)} {{ BaseUrl = {BaseUrl}, RequestTimeout = {RequestTimeout}, IgnoreSslErrors = {IgnoreSslErrors}, AuthType = {AuthType}, " +
        $"{nameof(Token)} = [redacted], {nameof(Username)} = {Username}, {nameof(Password)} = [redacted], {nameof(ApiKeyHeader)} = {ApiKeyHeader}, " +
        $"{nameof(ApiKeyQueryParam)} = {ApiKeyQueryParam}, {nameof(ApiKeyValue)} = [redacted], {nameof(TokenUrl)} = {TokenUrl}, {nameof(ClientId)} = {ClientId}, " +
        $"{nameof(ClientSecret)} = [redacted], {nameof(Scope)} = {Scope}, {nameof(MaxAttempts)} = {MaxAttempts}, {nameof(InitialBackoff)} = {InitialBackoff}, " +
        $"{nameof(ServerCaCertificatePath)} = {ServerCaCertificatePath}, {nameof(ClientCertificatePath)} = {ClientCertificatePath}, {nameof(ClientCertificateKeyPath)} = {ClientCertificateKeyPath}, {nameof(ClientCertificatePassword)} = [redacted], " +
        $"{nameof(ProxyUrl)} = {ProxyUrl}, {nameof(ProxyUsername)} = {ProxyUsername}, {nameof(ProxyPassword)} = [redacted], {nameof(SigningAlgorithm)} = {SigningAlgorithm}, " +
        $"{nameof(SigningSecret)} = [redacted], {nameof(SignatureHeader)} = {SignatureHeader}, {nameof(SignaturePrefix)} = {SignaturePrefix}, {nameof(SignatureEncoding)} = {SignatureEncoding} }}";
}
