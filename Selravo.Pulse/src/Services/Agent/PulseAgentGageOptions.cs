namespace Selravo.Pulse.Services.Agent;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Where the Pulse host routes the Gage calls its own agent makes, and the client id it
/// presents on them.
/// </summary>
/// <remarks>
/// <para>
/// The client id is resolved from configuration: an explicit <c>ClientId</c> value under the
/// Pulse Gage configuration section wins, otherwise <see cref="DefaultClientId"/> is used.
/// </para>
/// </remarks>
public sealed class PulseAgentGageOptions
{
    /// <summary>
    /// The Gage client id the Pulse host presents when no <c>ClientId</c> is configured.
    /// </summary>
    public const string DefaultClientId = "Pulse";

    /// <summary>
    /// The absolute Pulse proxy endpoint base the Pulse host's own agent calls target, as
    /// resolved from the host's own address.
    /// </summary>
    public required string ProxyEndpoint { get; init; }

    /// <summary>
    /// The token endpoint on the same address: <c>/auth/token</c> under the resolved base URL.
    /// </summary>
    public required string TokenEndpoint { get; init; }

    /// <summary>
    /// The Gage client id the Pulse host presents on every Gage call. See
    /// <see cref="DefaultClientId"/>.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Records where <see cref="ProxyEndpoint"/>'s address was taken from.
    /// </summary>
    public required PulseSelfAddressSource AddressSource { get; init; }

    /// <summary>
    /// The override the address resolution refused, if any; <c>null</c> otherwise.
    /// </summary>
    public string? RefusedOverride { get; init; }

    /// <summary>
    /// Builds the options from the Pulse host's resolved address and the optional configured
    /// client id.
    /// </summary>
    public static PulseAgentGageOptions FromConfiguration(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The proxy and token endpoints both derive from this one resolved base URL, so they
        // always point at the same address.
        var address = PulseLoopbackAddress.Resolve(configuration);

        // A key that is present but empty counts as unset. With ClientId set to "" the options
        // fall back to "Pulse", the same as with no key at all.
        var configured = configuration[$"{Core.Agent.GageSectionPaths.PulseRoot.Root}:ClientId"];

        var options = new PulseAgentGageOptions
        {
            ProxyEndpoint = address.BaseUrl,
            TokenEndpoint = $"{address.BaseUrl}/auth/token",
            AddressSource = address.Source,
            RefusedOverride = address.RefusedOverride,
            ClientId = configured is { Length: > 0 } ? configured : DefaultClientId,
        };

        return options;
    }
}
