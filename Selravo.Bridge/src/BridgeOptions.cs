using Microsoft.Extensions.Configuration;
using Selravo.Core.Auth;
using Selravo.Core.Configuration.Addressing;

namespace Selravo.Bridge;

/// <summary>
/// Bridge configuration.
/// </summary>
public sealed class BridgeOptions
{
    /// <summary>The default Atlas location: the local Atlas instance (port <c>4552</c>, TLS).</summary>
    public static ComponentAddress DefaultAtlasAddress { get; } = new("localhost", 4552, UseTls: true);

    /// <summary>
    /// The Atlas endpoint the Bridge connects to.
    /// </summary>
    public AtlasEndpointOptions Atlas { get; set; } = new();

    /// <summary>
    /// Left unset, this is the enum's zero value.
    /// </summary>
    public BackpressureMode BackpressureMode { get; set; }

    /// <summary>
    /// Wait between reconnect attempts; five seconds unless configured.
    /// </summary>
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Bounded channel capacity per Space/Component instance row subscription.</summary>
    public int ChannelCapacity { get; set; } = 1024;

    /// <summary>
    /// Maximum rows retained per Space/Component instance.
    /// </summary>
    public int HeldRowsPerInstance { get; set; } = 1000;

    /// <summary>The live Atlas endpoint, as bound from <paramref name="configuration"/>'s <c>Atlas</c> section.</summary>
    public static AtlasEndpointOptions LiveAtlas(IConfiguration configuration)
    {
        // Built fresh on each call rather than reusing Atlas, so the result tracks the current
        // configuration. Keys missing from the section keep the local default host, port and TLS.
        var o = new AtlasEndpointOptions();
        configuration.GetSection("Atlas").Bind(o);
        return o;
    }

    /// <summary>The <c>http(s)://host:port</c> base URL for an Atlas endpoint, or <see langword="null"/> if no host is set.</summary>
    public static string? BaseUrlOf(AtlasEndpointOptions atlas)
        => string.IsNullOrWhiteSpace(atlas.Host) ? null : atlas.ToAddress().BaseUrl;

    /// <summary>Notice shown when no Atlas host has been chosen.</summary>
    public static string AtlasHostNotSet => "Atlas connection: the Atlas host is not set. Enter it on the Atlas page.";

    /// <summary>The <c>http(s)://host:port</c> base URL of the <i>configured</i> Atlas server, or <see langword="null"/> until an Atlas host has been chosen.</summary>
    public string? AtlasServerBaseUrl => HasAtlasHost ? Atlas.ToAddress().BaseUrl : null;

    /// <summary>Whether an Atlas host has been configured.</summary>
    public bool HasAtlasHost => !string.IsNullOrWhiteSpace(Atlas.Host);
}

/// <summary>Atlas endpoint settings.</summary>
public sealed class AtlasEndpointOptions
{
    /// <summary>
    /// Defaults to the local Atlas instance, so an unbound or empty section still yields localhost.
    /// A blank host makes HasAtlasHost false and the base URLs null.
    /// </summary>
    public string Host { get; set; } = BridgeOptions.DefaultAtlasAddress.Host;

    public int Port { get; set; } = BridgeOptions.DefaultAtlasAddress.Port;

    public bool UseTls { get; set; } = BridgeOptions.DefaultAtlasAddress.UseTls;

    /// <summary>
    /// Carried separately from the address, since ToAddress drops auth and the wire block is built
    /// by ToBlock.
    /// </summary>
    public AtlasAuthOptions Auth { get; set; } = new();

    /// <summary>This endpoint as a wire <see cref="ComponentAddress"/> (host/port/TLS only — no auth).</summary>
    public ComponentAddress ToAddress() => new(Host ?? "", Port, UseTls);
}

/// <summary>Auth settings for an outbound <see cref="AtlasEndpointOptions"/> connection.</summary>
public sealed class AtlasAuthOptions
{
    public ConnectionAuthMode Mode { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    /// <summary>
    /// Starts non-null, but binding can still set it to null; ToBlock then sends null for every IdP
    /// field.
    /// </summary>
    public AtlasAuthIdPOptions IdP { get; set; } = new();

    /// <summary>This auth configuration as a wire <see cref="ConnectionAuthBlock"/>.</summary>
    public ConnectionAuthBlock ToBlock() => new()
    {
        Mode = Mode,
        ClientId = ClientId,
        ClientSecret = ClientSecret,
        IdPHost = IdP?.Host,
        IdPPort = IdP?.Port,
        IdPUseTls = IdP?.UseTls,
    };
}

/// <summary>An explicit identity provider for IdP-delegated connections.</summary>
public sealed class AtlasAuthIdPOptions
{
    public string? Host { get; set; }

    /// <summary>
    /// Nullable so an unset port or TLS flag reaches the wire block as null rather than as 0 or
    /// false.
    /// </summary>
    public int? Port { get; set; }

    public bool? UseTls { get; set; }
}
