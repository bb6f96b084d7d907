/*
 * Builds the connection settings from egress options, taking the private key from a file when a
 * path is set and from the inline PEM otherwise. A missing or unreadable file does not throw: the
 * key becomes empty and the reason goes into PrivateKeyFileError for the caller to report. The
 * printed form of the record hides the key and the passphrase.
 */
using System.IO;
using System.Text;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

internal sealed record SnowpipeConnectionSettings(string AccountIdentifier, string User, string PrivateKeyPem, string PrivateKeyPassphrase, string Database, string Schema, string Pipe, TimeSpan RequestTimeout)
{
    public string? PrivateKeyFileError { get; init; }
    public static SnowpipeConnectionSettings FromOptions(SnowpipeEgressOptions options)
    {
        var pem = ResolvePrivateKey(options, out var error);
        return new(options.AccountIdentifier, options.User, pem, options.PrivateKeyPassphrase, options.Database, options.Schema, options.Pipe, options.RequestTimeout) { PrivateKeyFileError = error };
    }
    private static string ResolvePrivateKey(SnowpipeEgressOptions options, out string? error)
    {
        error = null;
        // A blank path selects the inline PEM, and a null PEM becomes an empty string.
        if (string.IsNullOrWhiteSpace(options.PrivateKeyPath)) return options.PrivateKeyPem ?? string.Empty;
        try { if (File.Exists(options.PrivateKeyPath)) return File.ReadAllText(options.PrivateKeyPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        // This is reached when the file is absent or the read fails with an I/O or access error.
        error = "Snowflake private key file '" + options.PrivateKeyPath + "' was not found or is not readable by the Bridge service account.";
        return string.Empty;
    }
    /// <summary>
    /// This replaces the record's default member printing, so ToString and logs show the key and
    /// passphrase only as [redacted].
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"AccountIdentifier = {AccountIdentifier}, User = {User}, PrivateKeyPem = [redacted], PrivateKeyPassphrase = [redacted], ");
        builder.Append($"Database = {Database}, Schema = {Schema}, Pipe = {Pipe}, RequestTimeout = {RequestTimeout}, ");
        builder.Append($"PrivateKeyFileError = {PrivateKeyFileError}");
        return true;
    }
}
