/*
 * Registers Gage's services in dependency injection from the shared Pulse settings, and reports
 * how far Gage's setup has got. AddSelravoGageHost reads the Pulse settings once into a
 * GageHostOptions instance, registers it, and uses it to set up the model registry and to choose a
 * token provider. The same instance later feeds GageReadinessProbe, which also reads the model
 * registry's catalog, the agent registry, the token provider and the optional licence cache. From
 * these it builds six setup steps. The live token provider passes each request to whatever
 * credentials-bound provider PulseClientBound currently holds, while the disabled variant always
 * answers with no token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Providers;
using Selravo.Core.Configuration;

namespace Selravo.Core.Host;

/// <summary>
/// Per-host Gage wiring: the OAuth token provider, the Anthropic-wire interpreter, the model
/// registry, and the readiness probe.
///
/// Nothing here declares a model. The model roster and the proxy address/client-credentials
/// come from Pulse; a host contributes only its product name and agent definition file.
/// </summary>
public static class GageHostExtensions
{
    /// <summary>
    /// Default for sectionPath, which only AddGageModelRegistry receives; GageHostOptions is
    /// resolved from the Pulse settings whatever path the caller passes.
    /// </summary>
    public const string DefaultSectionPath = "Pulse:Gage";

    /// <summary>
    /// <paramref name="product"/> is the calling program's name. It selects the Pulse connection
    /// settings and names the host in readiness messages.
    /// </summary>
    public static IServiceCollection AddSelravoGageHost(
        this IServiceCollection services,
        IConfiguration configuration,
        string product,
        string agentDefinitionFile,
        string sectionPath = DefaultSectionPath)
    {
        // This instance is built once, here, so every later decision in this method reads the
        // Pulse settings as they stood when the services were registered.
        var gage = GageHostOptions.FromConfiguration(configuration, product, agentDefinitionFile);
        // Registered as a singleton so that GageReadinessProbe is constructed with this same
        // instance.
        services.AddSingleton(gage);

        // A missing proxy endpoint is passed as an empty string rather than null; the catalog is
        // pinned at startup and Pulse pushes its changes.
        services.AddGageModelRegistry(
            configuration,
            sectionPath,
            gage.ProxyEndpoint ?? string.Empty,
            GageCatalogPropagation.Push,
            gage.AuthEnabled);

        // With Pulse authentication off no token is ever acquired; otherwise the provider
        // follows the current Pulse client credentials.
        services.AddSingleton<IGageTokenProvider>(sp => gage.AuthEnabled
            ? new LiveGageTokenProvider(configuration, product, gage.TokenEndpoint ?? string.Empty,
                sp.GetRequiredService<ILogger<GageClientCredentialsTokenProvider>>())
            : NoGageTokenProvider.Instance);

        // TryAddSingleton keeps any interpreter registered before this call, so a host can supply
        // its own by registering it first.
        services.TryAddSingleton<IRawStreamUpdateInterpreter, AnthropicRawStreamUpdateInterpreter>();

        // A plain AddSingleton: calling this method twice adds a second probe registration, and
        // resolving a single IAgentReadinessProbe yields the last one.
        services.AddSingleton<IAgentReadinessProbe, GageReadinessProbe>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}

/// <summary>
/// Gage's client settings, resolved from the shared Pulse connection.
/// </summary>
public sealed class GageHostOptions
{
    /// <summary>
    /// Names the host in every readiness step message.
    /// </summary>
    public string Product { get; set; } = "";
    public string AgentDefinitionFile { get; set; } = "";
    /// <summary>
    /// Decides which token provider is registered, and is half of the first readiness step.
    /// </summary>
    public bool AuthEnabled { get; set; }
    /// <summary>
    /// May be null; registration then passes an empty string, and the readiness text interpolates
    /// it as empty.
    /// </summary>
    public string? ProxyEndpoint { get; set; }
    /// <summary>
    /// A null or blank value makes the probe treat credentials as missing, so no token is
    /// requested.
    /// </summary>
    public string? TokenEndpoint { get; set; }
    /// <summary>
    /// The probe checks only that this is non-blank; the live token provider takes its client ID
    /// from the current Pulse settings instead.
    /// </summary>
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }

    public static GageHostOptions FromConfiguration(
        IConfiguration configuration,
        string product,
        string agentDefinitionFile)
    {
        // The shared Pulse connection common to every host, with this host's OAuth token
        // endpoint derived from it.
        var pulse = PulseConnection.FromConfiguration(configuration, product);

        // Product and AgentDefinitionFile come from the caller, and every other value is copied
        // from the Pulse connection.
        return new GageHostOptions
        {
            Product = product,
            AgentDefinitionFile = agentDefinitionFile,
            AuthEnabled = pulse.AuthEnabled,
            ProxyEndpoint = pulse.BaseUrl,
            TokenEndpoint = pulse.TokenEndpoint,
            ClientId = pulse.ClientId,
            ClientSecret = pulse.ClientSecret,
        };
    }
}

/// <summary>
/// Builds an AgentReadiness from six independent steps, each carrying its own Satisfied flag; the
/// host is ready only when all six hold.
/// </summary>
public sealed class GageReadinessProbe : IAgentReadinessProbe
{
    private readonly GageAgentOptions _gageAgent;
    private readonly GageHostOptions _gage;
    private readonly GageModelRegistry _modelRegistry;
    private readonly IAgentRegistry _registry;
    private readonly IGageTokenProvider _tokenProvider;
    /// <summary>
    /// Both licensing dependencies are optional constructor parameters and are null when the
    /// container has nothing to supply; they are passed unchanged to LicenseLapse.IsLapsed.
    /// </summary>
    private readonly Selravo.Core.Licensing.ILicenseCache? _licenseCache;
    private readonly Selravo.Core.Licensing.LicenseDefaults? _licenseDefaults;

    public GageReadinessProbe(
        GageAgentOptions gageAgent,
        GageHostOptions gage,
        GageModelRegistry modelRegistry,
        IAgentRegistry registry,
        IGageTokenProvider tokenProvider,
        Selravo.Core.Licensing.ILicenseCache? licenseCache = null,
        Selravo.Core.Licensing.LicenseDefaults? licenseDefaults = null)
    {
        _gageAgent = gageAgent;
        _gage = gage;
        _modelRegistry = modelRegistry;
        _registry = registry;
        _tokenProvider = tokenProvider;
        _licenseCache = licenseCache;
        _licenseDefaults = licenseDefaults;
    }

    /// <summary>
    /// Reads local state first and makes at most one token request. Exceptions from the token
    /// provider are not caught here, so they reach the caller.
    /// </summary>
    public async ValueTask<AgentReadiness> CheckAsync(CancellationToken ct = default)
    {
        // Resolved from the shared Pulse connection + Gage's own agents feature gate.
        var authAndGageEnabled = _gage.AuthEnabled && _gageAgent.Enabled;

        // ClientSecret is not part of this check, so a missing secret shows up only when the token
        // request fails.
        var hasCredentials = !string.IsNullOrWhiteSpace(_gage.ClientId)
                             && !string.IsNullOrWhiteSpace(_gage.TokenEndpoint);

        // The catalog is read once, so every catalog-based step in this call sees the same
        // snapshot.
        var catalog = _modelRegistry.Catalog;
        var modelsPinned = catalog.Models.Count > 0;

        // Pulse's own Gage licence position, if it reported one at all. A missing position
        // counts as no objection.
        var license = catalog.PulseLicense;
        // Only Lapsed fails; InGrace and any other reported state pass.
        var pulseLicensed = license is null || license.State != GagePulseLicenseState.Lapsed;
        // Only a reported licence with GageEntitled false fails this; for example, a licence in
        // state InGrace with GageEntitled true passes both licence checks and gets the
        // grace-window detail text.
        var gageEntitled = license is null or { GageEntitled: true };

        // This host's own licence.
        var hostLapsed = Selravo.Core.Licensing.LicenseLapse.IsLapsed(
            _licenseCache, _licenseDefaults, DateTime.UtcNow);

        // Because && short-circuits, no token is requested unless authentication and Gage are both
        // enabled and credentials are present.
        var canAcquireToken = authAndGageEnabled && hasCredentials
                              && await CanAcquireTokenAsync(ct);

        // Satisfied by any available agent, not only one loaded from AgentDefinitionFile.
        var definitionDropped = _registry.GetAvailableAgents().Any();

        var id = _gage.Product;
        var steps = new List<AgentSetupStep>
        {
            new("Enable authentication and Gage",
                $"Both are required and are checked first: with either off the assistant is not offered at all. "
                + $"Set Pulse:Auth:Enabled=true (with Pulse:Host/Port/UseTls pointing at Pulse and Pulse:Auth:ClientId/ClientSecret set) "
                + $"so users authenticate via Pulse, then restart. Set Pulse:Gage:Enabled=true to offer the assistant - this takes "
                + $"effect live, no restart. {id}'s entire Gage configuration is Pulse:Gage {{Enabled, Agents}}; no model, provider, "
                + $"or wire is ever declared locally.",
                authAndGageEnabled),
            new("License Pulse for Gage",
                PulseLicenseDetail(license, pulseLicensed, gageEntitled),
                pulseLicensed && gageEntitled),
            new($"License {id}",
                HostLicenseDetail(hostLapsed, id),
                !hostLapsed),
            new("Configure a model in Pulse",
                $"{id} pins its models from Pulse's Gage catalog (GET /api/gage/models) at startup - none is "
                + $"declared in {id}'s Pulse:Gage config. Configure at least one enabled provider model in "
                + $"Pulse's Gage settings; the optional Pulse:Gage:Agents map then points a named agent at a specific model handle, "
                + $"and every other agent uses Pulse's computed default.",
                modelsPinned),
            new("Reach the Gage proxy",
                $"{id} authenticates to the Gage proxy with its existing OAuth client. Set "
                + $"Pulse:Auth:ClientId (and Pulse:Auth:ClientSecret), and set Pulse:Host/Port/UseTls so the "
                + $"token endpoint derived from them - that address plus /auth/token - reaches Pulse and a "
                + $"client_credentials token can be exchanged, then reach the proxy at {_gage.ProxyEndpoint}/api/gage/proxy. "
                + $"Confirm the client is registered, its secret matches, and Pulse is listening on the configured "
                + $"address (Pulse:Host/Port/UseTls) - the SAME address, named once, that licensing and "
                + $"certificate sync already use.",
                canAcquireToken),
            new("Provide an agent definition",
                $"Ship {_gage.AgentDefinitionFile} with the build output, or drop a definition into the agents "
                + $"folder under {id}'s data path, then restart.",
                definitionDropped),
        };

        // Both licence steps count here, so a lapsed or unentitled Pulse licence leaves the host
        // not ready, even though their detail text calls them advisory.
        var ready = steps.All(s => s.Satisfied);
        var message = ready ? null : "Gage is not fully configured. Complete the outstanding steps below.";

        // The steps are returned even when ready is true, and message is then null.
        return new AgentReadiness(ready, message, steps);
    }

    /// <summary>
    /// What Pulse says about its own Gage licence position.
    /// </summary>
    private static string PulseLicenseDetail(
        GagePulseLicense? license, bool pulseLicensed, bool gageEntitled) =>
        license is null
            ? "Pulse did not report a licence position with its model catalog, so this host cannot "
              + "tell and does not hold the assistant back for it. Expect this against a Pulse older "
              + "than this release, and before the catalog has been pinned at all - the model step "
              + "below reports that case directly. Once Pulse reports, this step says whether its "
              + "licence is valid and whether that licence entitles Gage."
            : !pulseLicensed
                ? $"Pulse holds no licence and its grace window has closed"
                  + (license.GraceEndsAtUtc is { } ended ? $" (it ended {ended:u})" : "")
                  + ". Register the Pulse instance with Selravo Portal and apply the licence it "
                  + "issues; every other host in the install authenticates against this Pulse, so it "
                  + "is the one to license first. Advisory for now: the assistant still runs."
                : !gageEntitled
                    ? "Pulse is licensed, but what it holds entitles GageEnabled 0 - the assistant is "
                      + "not part of this licence. This is not something configuration can change: it "
                      + "needs a licence that grants GageEnabled, from Selravo Portal. Advisory for "
                      + "now: the assistant still runs."
                    : license.State != GagePulseLicenseState.InGrace
                        ? "Pulse holds a valid licence and it entitles Gage."
                        : "Pulse is unlicensed and inside its grace window"
                          + (license.GraceEndsAtUtc is { } grace ? $", which ends {grace:u}" : "")
                          + ". Gage is entitled until then. Register the Pulse instance with "
                          + "Selravo Portal before that date so the assistant is covered by a "
                          + "licence rather than by grace.";

    /// <summary>
    /// The host's own licence position.
    /// </summary>
    private static string HostLicenseDetail(bool lapsed, string product) =>
        !lapsed
            ? $"{product} holds a valid licence, or is inside a grace window that still entitles it."
            : $"{product} holds no valid licence - it expired and the grace period that follows expiry "
              + $"has run out. Gage answers by reading this host's data, so the assistant is not "
              + $"offered while that is true. Renew the licence from Selravo Portal and it returns; "
              + $"nothing about {product}'s Gage configuration needs changing.";

    /// <summary>
    /// Only a non-empty token counts; null or empty means the token could not be acquired.
    /// </summary>
    private async Task<bool> CanAcquireTokenAsync(CancellationToken ct) =>
        !string.IsNullOrEmpty(await _tokenProvider.GetTokenAsync(ct));
}

/// <summary>
/// The live token provider: each request goes to a client-credentials provider built around the
/// current Pulse client credentials.
/// </summary>
internal sealed class LiveGageTokenProvider : IGageTokenProvider
{
    /// <summary>
    /// Each token request is passed to the provider this wrapper holds as Current at the time of
    /// the call.
    /// </summary>
    private readonly PulseClientBound<GageClientCredentialsTokenProvider> _bound;

    public LiveGageTokenProvider(
        IConfiguration configuration,
        string product,
        string tokenEndpoint,
        ILogger logger)
    {
        // One HttpClient, with a 30-second timeout, is created per LiveGageTokenProvider and
        // shared by every provider the factory below builds.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // The token endpoint is captured once at construction; only the client ID and secret come
        // from the Pulse settings handed to the factory.
        _bound = new PulseClientBound<GageClientCredentialsTokenProvider>(
            configuration,
            product,
            pulse => new GageClientCredentialsTokenProvider(
                http,
                tokenEndpoint,
                pulse.ClientId,
                pulse.ClientSecret,
                logger));
    }

    /// <summary>
    /// Reads Current on every call, so a request always goes to whichever provider the wrapper
    /// holds at that moment.
    /// </summary>
    public Task<string?> GetTokenAsync(CancellationToken ct = default) =>
        _bound.Current.GetTokenAsync(ct);
}

/// <summary>
/// Returned when Pulse authentication is disabled: "no token" is a normal runtime
/// outcome, not an error.
/// </summary>
internal sealed class NoGageTokenProvider : IGageTokenProvider
{
    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private NoGageTokenProvider() { }

    /// <summary>
    /// Always completes with null and ignores the token.
    /// </summary>
    public Task<string?> GetTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

    /// <summary>
    /// The one shared instance that AddSelravoGageHost registers when authentication is off.
    /// </summary>
    public static NoGageTokenProvider Instance { get; } = new();
}
