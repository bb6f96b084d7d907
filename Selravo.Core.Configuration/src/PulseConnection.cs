using System.Text;
using Microsoft.Extensions.Configuration;
using Selravo.Core.Auth;
using Selravo.Core.Configuration.Addressing;

namespace Selravo.Core.Configuration;

/// <summary>
/// How to reach one component: its <b>address</b> and the <b>identity</b>
/// this host sends when it connects.
/// </summary>
public sealed record PulseConnection
{
    /// <summary>
    /// All keys below hang off this section name, so renaming it moves every Pulse setting an
    /// operator's file holds.
    /// </summary>
    public const string Section = "Pulse";

    public const string HostKey = Section + ":Host";
    public const string PortKey = Section + ":Port";
    public const string UseTlsKey = Section + ":UseTls";

    public const string AuthSection = Section + ":Auth";
    public const string AuthEnabledKey = AuthSection + ":Enabled";
    public const string ClientIdKey = AuthSection + ":ClientId";
    public const string ClientSecretKey = AuthSection + ":ClientSecret";

    /// <summary>
    /// Certificate keys sit beside Auth rather than under it: certificate management is read
    /// independently of whether sign-in is on.
    /// </summary>
    public const string CertEnabledKey = Section + ":Cert:Enabled";
    /// <summary>
    /// Whether the synced certificate is also installed as a trusted root in the operating system's
    /// default trust store.
    /// </summary>
    /// <remarks>
    /// Trusting Pulse's root CA in the machine's own trust store affects much more than this host -
    /// every browser and tool on the machine would then trust any server presenting a Pulse-signed
    /// certificate - and on Linux installing it takes root. A host without the install only trusts
    /// the Pulse-signed certificate inside itself.
    /// </remarks>
    public const string CertInstallKey = Section + ":Cert:Install";
    /// <summary>
    /// The extra, explicit names (DNS names or IP addresses) to put on the certificate signed for
    /// this host.
    /// </summary>
    public const string CertNamesKey = Section + ":Cert:Names";
    /// <summary>
    /// Whether the host also derives certificate names itself: its own configured listener hosts and
    /// the machine's own name and addresses.
    /// </summary>
    public const string CertAutoNamesKey = Section + ":Cert:AutoNames";

    /// <summary>
    /// Whether certificate management is on, read from <see cref="CertEnabledKey"/>; off when the
    /// key is absent.
    /// </summary>
    public static bool IsCertManagementEnabled(IConfiguration configuration)
    {
        // A missing key yields false, so certificate sync only runs when an operator opts in.
        ArgumentNullException.ThrowIfNull(configuration);

        return configuration.GetValue(CertEnabledKey, defaultValue: false);
    }

    /// <summary>
    /// Used both when Host is absent and when it is present but empty; an empty string never
    /// reaches the address.
    /// </summary>
    public const string DefaultHost = "localhost";
    public const int DefaultPort = 4542;

    /// <summary>The Pulse host - or any component - to connect to.</summary>
    public string Host { get; init; } = DefaultHost;

    /// <summary>The port the component listens on.</summary>
    public int Port { get; init; } = DefaultPort;

    /// <summary>Whether the component is reached over TLS.</summary>
    public bool UseTls { get; init; } = true;

    /// <summary>Whether the host identifies itself to Pulse and sends the result on its requests.</summary>
    public bool AuthEnabled { get; init; }

    /// <summary>The OAuth client this host presents, registered at Pulse's token endpoint.</summary>
    public string ClientId { get; init; } = "";

    /// <summary>The OAuth client's secret, sent on the token request.</summary>
    public string ClientSecret { get; init; } = "";

    /// <summary>
    /// Whether the Pulse address was explicitly configured (both <c>Host</c> and <c>Port</c>), as
    /// opposed to resulting from fallback defaults.
    /// </summary>
    public bool AddressIsConfigured { get; init; }

    /// <summary>The wire address: scheme, host and port, nothing else.</summary>
    public ComponentAddress Address => new(Host, Port, UseTls);

    /// <summary>
    /// Built from Address each time, so a `with` copy that changes Host, Port or UseTls changes the
    /// URL too.
    /// </summary>
    public string BaseUrl => Address.BaseUrl;

    /// <inheritdoc cref="ComponentAddress.UrlWithPath(string)"/>
    public string UrlWithPath(string protocolPath) => Address.UrlWithPath(protocolPath);

    /// <summary>The base address of Pulse's <b>authority</b> - the OpenID Connect identity provider.</summary>
    public string Authority => BaseUrl + "/auth";

    /// <summary>The token endpoint OAuth 2 client-credentials requests are posted to.</summary>
    public string TokenEndpoint => BaseUrl + "/auth/token";

    /// <summary>Builds the connection from configuration under <see cref="Section"/>.</summary>
    public static PulseConnection FromConfiguration(IConfiguration configuration, string product)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(product);

        // Host and Port are also read raw so AddressIsConfigured can tell a typed value from a
        // fallback; GetValue alone hides that difference.
        var hostValue = configuration[HostKey];
        var portValue = configuration[PortKey];

        // Port is typed through GetValue, so a non-numeric Port value throws here rather than
        // falling back to 4542.
        var connection = new PulseConnection
        {
            Host = string.IsNullOrEmpty(hostValue) ? DefaultHost : hostValue,
            Port = configuration.GetValue<int?>(PortKey) ?? DefaultPort,
            UseTls = configuration.GetValue<bool?>(UseTlsKey) ?? true,
            AuthEnabled = IsAuthEnabled(configuration)
        };

        // An empty or absent ClientId falls back to the product name, so a host always presents
        // some client id, e.g. product "gateway" gives ClientId "gateway".
        var clientId = configuration[ClientIdKey];
        return connection with
        {
            ClientId = clientId is { Length: > 0 } ? clientId : product,
            ClientSecret = configuration.GetValue<string>(ClientSecretKey) ?? "",
            AddressIsConfigured = !string.IsNullOrEmpty(hostValue) && !string.IsNullOrEmpty(portValue)
        };
    }

    /// <summary>This host's own identity value - what the token a host presents is minted for.</summary>
    public PulseHostIdentity ToHostIdentity() => new(
        AuthEnabled, ClientId, ClientSecret,
        Host, Port, UseTls);

    /// <summary>This host's own identity, read from settings.config's <c>Pulse</c> section.</summary>
    public static PulseHostIdentity HostIdentity(IConfiguration configuration, string product) =>
        FromConfiguration(configuration, product).ToHostIdentity();

        /// <summary>
        /// Absent key means off, the same default as certificate management.
        /// </summary>
        public static bool IsAuthEnabled(IConfiguration configuration)
	{
		ArgumentNullException.ThrowIfNull(configuration);

		return configuration.GetValue(AuthEnabledKey, defaultValue: false);
	}

	/// <summary>
	/// Replaces the record's generated ToString body so ClientSecret never appears in logs or
	/// debugger output; a new member must be added here by hand to show up.
	/// </summary>
	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append($"Host = {Host}, Port = {Port}, UseTls = {UseTls}, AuthEnabled = {AuthEnabled}, ");
		builder.Append($"ClientId = {ClientId}, ClientSecret = [redacted], AddressIsConfigured = {AddressIsConfigured}");
		return true;
	}
}
