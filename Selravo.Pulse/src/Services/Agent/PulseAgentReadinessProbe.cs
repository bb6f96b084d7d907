/*
 * Builds the Agent Readiness report from four checks: Gage enabled in the options, at least one
 * model in the registry catalogue, a non-empty token from the token provider, and at least one
 * available agent definition. CheckAsync turns these into ordered setup steps, each with guidance
 * text and a satisfied flag. It adds a summary only when a step is unmet. The model and token
 * checks are false whenever Gage is disabled, and no token is requested then. The reachability
 * guidance is assembled from the Gage options' client id, endpoints, address source and optional
 * refusal text.
 */
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Providers;

namespace Selravo.Pulse.Services.Agent;

/// <summary>
/// Drives the shared Agent Readiness console card from Pulse's own <see cref="GageAgentOptions"/>
/// binding, its <see cref="GageModelRegistry"/> and <see cref="IAgentRegistry"/>.
/// </summary>
public sealed class PulseAgentReadinessProbe : IAgentReadinessProbe
{
    private readonly GageAgentOptions _options;
    /// <summary>
    /// Supplies only the text of the reachability step: client id, token and proxy endpoints,
    /// address source and refusal note.
    /// </summary>
    private readonly PulseAgentGageOptions _gage;
    private readonly GageModelRegistry _registry;
    private readonly IAgentRegistry _agents;
    private readonly IGageTokenProvider _tokenProvider;

    public PulseAgentReadinessProbe(GageAgentOptions options, PulseAgentGageOptions gage, GageModelRegistry registry,
        IAgentRegistry agents, IGageTokenProvider tokenProvider)
    {
        _options = options;
        _gage = gage;
        _registry = registry;
        _agents = agents;
        _tokenProvider = tokenProvider;
    }

    public async ValueTask<AgentReadiness> CheckAsync(CancellationToken ct = default)
    {
        var gageEnabled = _options.Enabled;

        // Stays false while Gage is disabled, even when the catalogue already holds models.
        var modelsPinned = gageEnabled && _registry.Catalog.Models.Count > 0;

        var canFetchToken = false;
        if (gageEnabled)
        {
            // Called only when Gage is enabled. An exception from the provider is not caught here
            // and leaves CheckAsync.
            var token = await _tokenProvider.GetTokenAsync(ct);
            // A null or empty token counts as unreachable.
            canFetchToken = !string.IsNullOrEmpty(token);
        }

        // Evaluated whether or not Gage is enabled, so this step can be satisfied on its own.
        var defsLoaded = _agents.GetAvailableAgents().Any();

        // The list order is the order the steps appear on the card.
        var steps = new List<AgentSetupStep>
        {
            new("Enable Gage", "Set Gage:Enabled=true in Pulse's settings.config to offer the assistant - this takes effect live, no restart. Pulse's entire agent configuration is its ROOT Gage section, because Pulse IS Pulse and has no Pulse: to nest under; no endpoint, token endpoint, client secret, model handle or wire is declared anywhere, all being derived from what Pulse already knows.", gageEnabled),
            new("Configure a model", "Pulse pins its models from its OWN Gage catalogue at startup and re-pins in-process the moment a provider or model changes, so nothing is declared locally. Enable at least one provider model in Pulse's Gage settings and mark one as the default; the optional Gage:Agents map then points a named agent at a specific handle, and every other agent uses that default (the alphabetically-first model until one is chosen).", modelsPinned),
            new("Reach the Gage proxy", ReachabilityDetail(), canFetchToken),
            new("Provide an agent definition", "Ship agents/gage.md with the build output, or drop a definition into the agents folder under Pulse's data path, then restart.", defsLoaded)
        };

        // With Gage disabled, at least the first three steps are false, so this is false whatever
        // the definitions say.
        var allSatisfied = steps.All(s => s.Satisfied);
        // A null summary signals a fully configured agent.
        var summary = allSatisfied ? null : "Gage is not fully configured. Complete the steps below.";

        return new AgentReadiness(allSatisfied, summary, steps);
    }

    private string ReachabilityDetail()
    {
        // Interpolates the configured client id and endpoints, then the sentence explaining which
        // source produced those addresses.
        var detail = $"Pulse authenticates to its own proxy as the seeded '{_gage.ClientId}' client, exchanging "
            + $"client_credentials at {_gage.TokenEndpoint} and calling {_gage.ProxyEndpoint}/api/gage/proxy. {WhereThatAddressCameFrom()} Confirm Pulse answers there, that the certificate it serves "
            + $"covers that name, and that the '{_gage.ClientId}' client still permits the "
            + "client_credentials grant.";

        // The refusal text is appended after a space only when it is non-null and non-empty;
        // otherwise nothing is added.
        return detail + (_gage.RefusedOverride is { Length: > 0 } refused ? " " + refused : string.Empty);
    }

    /// <summary>
    /// Names where the token and proxy addresses on the card were derived from, so the card reports the
    /// address Pulse actually dials rather than a restated literal.
    /// </summary>
    private string WhereThatAddressCameFrom() => _gage.AddressSource switch
    {
        PulseSelfAddressSource.Override =>
            $"Both addresses come from {PulseLoopbackAddress.OverrideKey}, which overrules everything Pulse would otherwise derive about its own address.",
        PulseSelfAddressSource.PublicAddress =>
            $"Both addresses come from Auth:PublicAddress, the address Pulse is published at, so Pulse dials the name its own certificate is issued for rather than localhost - which a CA-issued certificate never covers. Set {PulseLoopbackAddress.OverrideKey} if this install cannot reach its own public address from inside itself.",
        PulseSelfAddressSource.Bind =>
            "Both addresses derive from the Kestrel HTTPS endpoint Pulse listens on, because no public address is configured. If this install serves a hostname certificate, set Auth:PublicAddress to the origin that certificate is issued for - a certificate with no localhost SAN cannot validate a loopback self-call.",
        _ =>
            "No address is configured anywhere, so both fall back to the shipped https://localhost:4542. Set Kestrel:Endpoints:Https:Url, or Auth:PublicAddress if this install serves a hostname certificate."
    };
}
