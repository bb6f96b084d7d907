/*
 * Records holding connection auth settings; each supplies its own printed members so the record's
 * ToString shows [redacted] instead of the client secret.
 */
namespace Selravo.Core.Auth;

using System.ComponentModel;
using System.Text;

public sealed record PulseHostIdentity(
    bool AuthEnabled,
    string? ClientId,
    string? ClientSecret,
    string? Host,
    int? Port,
    bool? UseTls)
{
    /// <summary>
    /// Fields are listed by hand, so a property added to the record stays out of ToString until it
    /// is added here.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"AuthEnabled = {AuthEnabled}, ClientId = {ClientId}, ClientSecret = [redacted], ");
        builder.Append($"Host = {Host}, Port = {Port}, UseTls = {UseTls}");
        return true;
    }
}

public sealed record ConnectionAuthBlock
{
    /// <summary>
    /// Routes TypeDescriptor-based string conversion of Mode through the custom parser.
    /// </summary>
    [TypeConverter(typeof(ConnectionAuthModeTypeConverter))]
    public ConnectionAuthMode Mode { get; init; }

    public string? ClientId { get; init; }

    public string? ClientSecret { get; init; }

    public string? IdPHost { get; init; }
    public int? IdPPort { get; init; }
    public bool? IdPUseTls { get; init; }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"Mode = {Mode}, ClientId = {ClientId}, ClientSecret = [redacted], ");
        builder.Append($"IdPHost = {IdPHost}, IdPPort = {IdPPort}, IdPUseTls = {IdPUseTls}");
        return true;
    }
}
