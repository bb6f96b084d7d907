using System.Text;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// The Pulse client identity a driver uses to sign in to its host's identity provider.
/// </summary>
/// <remarks>
/// The host hands this identity to a driver when a connection leaves its authentication set to
/// the host. The client secret is never written out by <see cref="object.ToString"/>.
/// </remarks>
public sealed record HostPulseIdentity(
    bool Enabled,
    string ClientId,
    string ClientSecret,
    string IdPHost,
    int IdPPort,
    bool IdPUseTls)
{
    /// <summary>Sign-in off: the no-token state the host publishes while it is disabled, and the safe default.</summary>
    public static HostPulseIdentity Disabled { get; } = new(false, "", "", "localhost", 4542, true);

    /// <summary>
    /// The record's ToString writes its members through this method, so every new positional member
    /// has to be added here by hand or it will not appear. Returning true reports that members were
    /// written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"Enabled = {Enabled}, ClientId = {ClientId}, ClientSecret = [redacted], ");
        builder.Append($"IdPHost = {IdPHost}, IdPPort = {IdPPort}, IdPUseTls = {IdPUseTls}");
        return true;
    }
}
