using System.Collections.Concurrent;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Gage model registry: pins Pulse's advertised model catalog (one-shot at boot, then refreshed by Pulse's catalog-change push),
/// validates create-time model strings and assistant/model-override bindings, resolves per-agent model overrides and
/// <see cref="GageModelHandle"/> to live chat clients, and exposes the pinned catalog for the assistant surface.
/// <para>
/// Resolution uses the PUBLISHED snapshot only - never a request-time refetch. No per-agent install, no admin action, no stored key:
/// Pulse's catalog is the only source. Change detection compares full pinned content, not handles alone.
/// </para>
/// </summary>
public sealed class GageModelRegistry : IAgentModelResolver, IAgentModelCatalog
{
    /// <summary>
    /// Reserved word in a created agent's declared model that opts into Pulse's own effective default (an accessible deployment default
    /// if set, else the best available model) instead of naming a specific handle. Matched case-insensitively after trimming.
    /// </summary>
    public const string DefaultModelSentinel = "default";

    private const string Component = "Gage";

    private readonly GageAgentOptions _options;
    private readonly string _pulseEndpoint;
    private readonly IGageCatalogSource _source;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<GageModelRegistry> _logger;

    // Pin state is swapped under _pinLock so swaps stay serialized and only happen when the catalog changed.
    private bool _pinnedOnce;
    private readonly SemaphoreSlim _pinLock = new(1, 1);
    private volatile PinnedState _state = PinnedState.Empty;

    /// <param name="pulseEndpoint">
    /// Pulse endpoint key (<c>scheme://host:port</c>) the chat clients this instance creates are bound to.
    /// </param>
    public GageModelRegistry(
        GageAgentOptions options,
        string pulseEndpoint,
        IGageCatalogSource source,
        IServiceProvider serviceProvider,
        ILogger<GageModelRegistry> logger)
    {
        _options = options;
        _pulseEndpoint = pulseEndpoint;
        _source = source;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>True when a created agent's declared model asks for the reserved default sentinel: blank
    /// or the literal <c>default</c> token (case-insensitive).</summary>
    public static bool IsDefaultModelSentinel(string? declared) =>
        string.IsNullOrWhiteSpace(declared) || declared.Trim().Equals(DefaultModelSentinel, StringComparison.OrdinalIgnoreCase);

    /// <summary>Last successfully pinned catalog (Pulse's own ordering and effective default), or an empty placeholder if none.</summary>
    public GageModelCatalog Catalog => _state.Catalog;

    bool IAgentModelCatalog.IsManaged => true;

    IReadOnlyList<AgentModelOption> IAgentModelCatalog.Models =>
        _state.Catalog.Models
            .Select(m => new AgentModelOption(m.Handle, m.DisplayName))
            .ToArray();

    string? IAgentModelCatalog.DefaultHandle => _state.Catalog.Default;

    /// <summary>
    /// Create-time validation: the reserved <see cref="DefaultModelSentinel"/> word or any handle Pulse currently reports is
    /// valid at create; anything else is rejected, naming the fix (pick a listed handle or the word "default").
    /// </summary>
    public AgentModelValidation ValidateForCreate(string model)
    {
        // One snapshot read keeps the empty check and the handle lookup consistent with each
        // other.
        var catalog = _state.Catalog;

        // With no models even "default" is refused, since nothing could resolve it at chat time.
        if (catalog.Models.Count == 0)
        {
            return AgentModelValidation.Invalid(
                "Cannot create a custom agent: no models are configured in Pulse's Gage catalog. " +
                "Configure at least one enabled provider model in Pulse, then try again.");
        }

        if (IsDefaultModelSentinel(model))
        {
            return AgentModelValidation.Valid;
        }

        // Trimmed but case kept: "gpt/x " matches "gpt/x", while "GPT/x" does not.
        var handle = model.Trim();
        if (!catalog.Models.Any(m => string.Equals(m.Handle, handle, StringComparison.Ordinal)))
        {
            return AgentModelValidation.Invalid(
                $"Model '{handle}' is not in the Gage catalog pinned from Pulse. " +
                "Pick the reserved word 'default' or one of the handles Pulse currently reports.");
        }

        return AgentModelValidation.Valid;
    }

    /// <summary>
    /// One-shot refresh of the pinned catalog from Pulse (disabled/off: clears pins; source failure: logs and leaves the previous
    /// snapshot in place).
    /// </summary>
    public async Task PinAsync(CancellationToken ct = default)
    {
        await _pinLock.WaitAsync(ct);
        try
        {
            // Disabled clears rather than keeping the last catalog, so the assistant surface
            // disappears when Gage is turned off.
            if (!_options.Enabled)
            {
                Clear();
                return;
            }

            GageModelCatalog catalog;
            try
            {
                // A timeout or cancellation from the source itself, while ct is not cancelled, is
                // treated as a fetch failure and logged; only real shutdown cancellation
                // propagates.
                catalog = await _source.FetchAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Nothing fetched: leave the previous snapshot in place until a later pin or push lands.
                _logger.LogError(ex, "{Component} model catalog could not be pinned from {Source}. The assistant stays not-ready until Pulse is reachable and a model is configured there; check the Pulse address (Pulse:Host/Port/UseTls) and THIS host's OAuth client (Pulse:Auth:ClientId/ClientSecret).", Component, _source.Description);
                return;
            }

            // The source's description is the origin named in the log.
            Swap(catalog, _source.Description);
        }
        finally
        {
            _pinLock.Release();
        }
    }

    /// <summary>
    /// Applies a Pulse-pushed catalog snapshot: replaces the pinned set only when its content differs from
    /// the pinned snapshot (full content, not handles alone).
    /// </summary>
    public async Task ApplyAsync(GageModelCatalog catalog, string origin, CancellationToken ct = default)
    {
        await _pinLock.WaitAsync(ct);
        try
        {
            // The flag is re-read under the lock, so a push racing a disable cannot republish
            // after the clear.
            if (!_options.Enabled)
            {
                // Ignore pushes while disabled so a stale receiver can't resurrect the surface.
                Clear();
                _logger.LogDebug("{Component} ignored a model catalog from {Origin}: Gage is disabled on this host.", Component, origin);
                return;
            }

            Swap(catalog, origin);
        }
        finally
        {
            _pinLock.Release();
        }
    }

    /// <summary>Unpinned placeholder: no models, no default, no cached chat clients.</summary>
    private void Clear() => _state = PinnedState.Empty;

    /// <summary>
    /// Applies a pinned snapshot new to Gage, replacing the published state with a FRESH chat-client cache so stale clients
    /// don't survive the change. An unchanged catalog leaves state untouched, so cached clients survive re-pins.
    /// Callers hold <see cref="_pinLock"/> and have already handled the disabled case.
    /// </summary>
    private void Swap(GageModelCatalog catalog, string origin)
    {
        // The first pin always publishes, even when the fetched catalog equals the empty
        // placeholder, so _pinnedOnce marks that Pulse has answered at least once.
        if (_pinnedOnce && catalog.ContentEquals(_state.Catalog))
        {
            _logger.LogDebug(
                "{Component} model catalog re-pinned from {Origin}: unchanged ({Count} model(s), default '{Default}').",
                Component, origin, catalog.Models.Count, catalog.Default ?? "(none)");
            return;
        }

        // A new client dictionary goes with every changed catalog, so a client built for an old
        // Wire or a removed handle can never be served from the cache.
        _state = new PinnedState(catalog, new ConcurrentDictionary<string, IChatClient>(StringComparer.Ordinal));
        _pinnedOnce = true;
        _logger.LogInformation(
            "{Component} model catalog pinned from {Origin}: {Count} model(s), default '{Default}'.",
            Component, origin, catalog.Models.Count, catalog.Default ?? "(none)");
    }

    /// <summary>
    /// Resolves the model for an agent session. Every name is a Gage catalog handle:
    /// the per-agent override (Pulse:Gage:Agents) or the manifest's declared model, where blank names and the literal
    /// <see cref="DefaultModelSentinel"/> ("default", case-insensitive) take Pulse's effective default. The handle must be in the pinned catalog.
    /// Per-model clients are created lazily and cached until the next catalog change.
    /// </summary>
    public IChatClient ResolveChatClient(AgentManifest manifest)
    {
        // Read the volatile state once so the catalog lookup and the client cache below come from
        // the same snapshot even if a swap lands mid-call.
        var state = _state;
        // Checked per call rather than trusting the snapshot, because the enabled flag can flip
        // live before PinAsync has cleared the state.
        if (!_options.Enabled)
        {
            throw new InvalidOperationException(
                $"Agent '{manifest.Name}' cannot chat: Gage is disabled. It needs Pulse:Gage:Enabled=true and Pulse:Auth:Enabled=true - models are configured in Pulse, never locally.");
        }

        // A configured per-agent override wins over the manifest's model, and a blank override
        // still means the default sentinel.
        var declared = _options.Agents.TryGetValue(manifest.Name, out var overrideHandle)
            ? overrideHandle
            : manifest.Model;

        string handle;
        if (IsDefaultModelSentinel(declared))
        {
            handle = state.Catalog.Default
                ?? throw new InvalidOperationException(
                    $"Agent '{manifest.Name}' resolves to the default Gage model, but no models are pinned from Pulse. " +
                    "Configure at least one enabled provider model in Pulse's Gage catalog, or check that Pulse was " +
                    "reachable when Historian started.");
        }
        else
        {
            handle = declared.Trim();
        }

        // The default handle is checked against the model list too, so a default Pulse names but
        // does not list fails here instead of building a client.
        var model = state.Catalog.Models.FirstOrDefault(m => string.Equals(m.Handle, handle, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                $"Agent '{manifest.Name}' names Gage model '{handle}', which is not in the catalog pinned from Pulse. " +
                "Pick a handle Pulse currently reports (or the reserved word 'default'), or add the model to Pulse's Gage catalog.");

        // GetOrAdd may run the factory more than once under a race, but only one client per handle
        // is kept and returned.
        return state.Clients.GetOrAdd(model.Handle, _ =>
            AgentDependencyInjection.CreateGageChatClient(_pulseEndpoint, model.Handle, model.Wire, _serviceProvider, _options.ThinkingEnabled, _options.ThinkingBudgetTokens, _options.PromptCachingEnabled));
    }

    private sealed record PinnedState(GageModelCatalog Catalog, ConcurrentDictionary<string, IChatClient> Clients)
    {
        /// <summary>Unpinned: no models, no default, no cached chat clients.</summary>
        public static PinnedState Empty { get; } = new(GageModelCatalog.Empty, new ConcurrentDictionary<string, IChatClient>());
    }
}
