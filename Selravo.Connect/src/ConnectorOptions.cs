using System.Collections.Generic;
using Selravo.Core.Auth;
using Selravo.Core.Configuration.Addressing;

namespace Selravo.Connect;

/// <summary>
/// The atlases the connector connects to.
/// </summary>
public sealed class ConnectorOptions
{
    /// <summary>
    /// Keyed by a string; each entry describes one atlas to connect to.
    /// </summary>
    public Dictionary<string, AtlasOptions> Atlases { get; set; } = new();
}

/// <summary>
/// A target atlas, identified by <see cref="Name"/>/<see cref="Alias"/> and reached at the address in <see cref="Config"/>.
/// </summary>
public sealed class AtlasOptions
{
    /// <summary>Default address; port and TLS default from here.</summary>
    public static ComponentAddress DefaultAddress { get; } = new("localhost", 4552, true);

    /// <summary>Optional display name of this atlas.</summary>
    public string? Name { get; set; }

    /// <summary>
    /// Optional alias identifying this atlas.
    /// </summary>
    public string? Alias { get; set; }

    public AtlasAddressOptions Config { get; set; } = new();

    /// <summary>Hub endpoint the connector dials, or <c>null</c> when the address has no host.</summary>
    public string? HubUrl => HasHost ? ToAddress().UrlWithPath("/hubs/connector") : null;

    /// <summary>
    /// HubUrl is null when this is false, so an atlas without a host is never dialed.
    /// </summary>
    public bool HasHost => !string.IsNullOrWhiteSpace(Config.Host);

    public int ReconnectDelaySeconds => Config.ReconnectDelaySeconds;

    /// <summary>The address this atlas is reached at.</summary>
    public ComponentAddress ToAddress() => new ComponentAddress(
        Config.Host ?? "",
        Config.Port,
        Config.UseTls);
}

/// <summary>Address of an atlas plus reconnect pacing and auth.</summary>
public sealed class AtlasAddressOptions
{
    public string? Host { get; set; }
    /// <summary>
    /// Defaults to 4552 with TLS, taken from DefaultAddress, when configuration leaves them unset.
    /// </summary>
    public int Port { get; set; } = AtlasOptions.DefaultAddress.Port;
    public bool UseTls { get; set; } = AtlasOptions.DefaultAddress.UseTls;
    /// <summary>
    /// Seconds to wait before reconnecting; 5 unless configured.
    /// </summary>
    public int ReconnectDelaySeconds { get; set; } = 5;

    public AtlasAuthOptions Auth { get; set; } = new();
}

/// <summary>
/// Auth for dialing this atlas.
/// </summary>
public sealed class AtlasAuthOptions
{
    public ConnectionAuthMode Mode { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public AtlasAuthIdPOptions IdP { get; set; } = new();

    /// <summary>
    /// A null IdP yields null IdP host, port and TLS rather than throwing.
    /// </summary>
    public ConnectionAuthBlock ToBlock() => new ConnectionAuthBlock
    {
        Mode = Mode,
        ClientId = ClientId,
        ClientSecret = ClientSecret,
        IdPHost = IdP?.Host,
        IdPPort = IdP?.Port,
        IdPUseTls = IdP?.UseTls,
    };
}

/// <summary>Identity provider used for this atlas's auth.</summary>
public sealed class AtlasAuthIdPOptions
{
    public string? Host { get; set; }
    /// <summary>
    /// Null when unset, and passed on as null in the auth block.
    /// </summary>
    public int? Port { get; set; }
    public bool? UseTls { get; set; }
}
