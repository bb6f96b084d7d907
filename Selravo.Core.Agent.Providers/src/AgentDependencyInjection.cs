using System.ClientModel;
using System.ClientModel.Primitives;
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Messages;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OllamaSharp;
using OllamaSharp.Models;
using OpenAI;
using IAnthropicClient = Anthropic.IAnthropicClient;
using IChatClient = Microsoft.Extensions.AI.IChatClient;
using Model = Anthropic.Models.Messages.Model;
using global::System.Net.Http;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Mcp;
namespace Selravo.Core.Agent.Providers;

/// <summary>
/// DI extensions for registering AI model clients in the agent container.
///
/// Models are registered as keyed IChatClient services so they can be resolved by model key at runtime.
/// The key is the model registration name (e.g., "claude-sonnet", "fast", "embed").
///
/// Consumers typically wrap clients with additional capabilities using the decorator pattern:
///   services.Decorate&lt;IChatClient&gt;((inner, sp) => new SomeCachingClient(inner, ...));
///
/// Usage in appsettings.json:
/// <code>
/// "AgentModels": {
///   "DefaultChatModel": "claude-sonnet",
///   "DefaultEmbeddingModel": "embed",
///   "Models": {
///     "claude-sonnet": { "Provider": "Anthropic", "ModelId": "claude-sonnet-4-20250514" },
///     "fast":          { "Provider": "Ollama",    "ModelId": "tinyllama",
///                        "Endpoint": "http://localhost:11434" },
///     "embed":         { "Provider": "Ollama",    "ModelId": "nomic-embed-text",
///                        "Endpoint": "http://localhost:11434" }
///   }
/// }
/// </code>
/// </summary>
public static class AgentDependencyInjection
{
    private const string Component = "Gage";
    private const string GagePlaceholderApiKey = "gage-proxy";
    private const int DefaultMaxOutputTokensWhenUnset = 8192;
    private const int ModerateThinkingBudgetTokens = 16000;
    private const int MinThinkingBudgetTokens = 1024;
    private const int MinAnswerReserveTokens = 1024;

    /// <summary>
    /// Registers all models defined in configuration as keyed IChatClient services.
    /// Each model entry is resolved from its configured provider (Anthropic, Ollama, OpenAI).
    /// </summary>
    public static IServiceCollection AddAgentModels(this IServiceCollection services, AgentModelConfig config)
    {
        // Log entries are collected here and written later. No logger exists while services are
        // still being registered.
        var diagnostics = AgentModelDiagnostics.GetOrAdd(services);

        foreach (var (key, entry) in config.Models)
        {
            if (string.IsNullOrEmpty(entry.Endpoint))
                diagnostics.Entries.Add(log => log.LogInformation(
                    "{Component} model '{ModelKey}' registered - provider: {Provider}, model: {ModelId}",
                    Component, key, entry.Provider, entry.ModelId));
            else
                diagnostics.Entries.Add(log => log.LogInformation(
                    "{Component} model '{ModelKey}' registered - provider: {Provider}, model: {ModelId}, endpoint: {Endpoint}",
                    Component, key, entry.Provider, entry.ModelId, entry.Endpoint));

            // Gage is handled before CreateChatClient, since that switch throws for any provider
            // it does not list, Gage included.
            if (entry.Provider.ToLowerInvariant() == "gage")
            {
                // Gage joins the registry as a client bound to Pulse's proxy front door.
                RegisterGageChatClient(services, diagnostics, key, entry);
                continue;
            }

            var client = CreateChatClient(entry);
            // The client is built immediately, so a bad provider name or URI throws while services
            // are being registered.
            services.AddKeyedSingleton<IChatClient>(key, client);
        }

        // Anthropic server-side prompt caching: reads raw SSE frames off HttpResponseMessage.Content (the already-
        // buffered SSE body) and translates them into unified Microsoft.Extensions.AI.Abstractions.ChatResponseUpdate
        // values.
        services.TryAddSingleton<IRawStreamUpdateInterpreter, AnthropicRawStreamUpdateInterpreter>();

        return services;
    }

    /// <summary>
    /// Registers an <see cref="IGageTokenProvider"/> for the OAuth2 Client Credentials interaction:
    /// the host exchanges <paramref name="clientId"/> and <paramref name="clientSecret"/> with the Pulse host's token
    /// endpoint for a bearer token. <paramref name="tokenEndpoint"/> names that endpoint. Register this before
    /// <c>AddAgentModels</c> so the Gage-backed model resolves its token provider.
    /// </summary>
    public static IServiceCollection AddGageTokenProvider(
        this IServiceCollection services,
        string tokenEndpoint,
        string clientId,
        string clientSecret)
        => services.AddGageTokenProvider(tokenEndpoint, clientId, _ => clientSecret ?? "");

    /// <summary>
    /// As <see cref="AddGageTokenProvider(IServiceCollection, string, string, string)"/>, but resolves the client
    /// secret from a factory at first use, so a secret that only becomes available after registration is still
    /// picked up instead of a value read during registration.
    /// </summary>
    public static IServiceCollection AddGageTokenProvider(
        this IServiceCollection services,
        string tokenEndpoint,
        string clientId,
        Func<IServiceProvider, string> clientSecret)
    {
        // The null check runs at registration, so a missing factory fails here and not on the
        // first token request.
        ArgumentNullException.ThrowIfNull(clientSecret);
        services.AddSingleton<IGageTokenProvider>(sp => new GageClientCredentialsTokenProvider(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            tokenEndpoint,
            clientId,
            () => clientSecret(sp),
            sp.GetRequiredService<ILogger<GageClientCredentialsTokenProvider>>()));

        return services;
    }

    /// <summary>
    /// Registers the MCP tool-server bearer provider that authenticates the host's outbound MCP calls to the Pulse
    /// tool surface.
    /// </summary>
    public static IServiceCollection AddGageMcpAuth(this IServiceCollection services)
    {
        // TryAdd: when the host registered a distinct MCP provider it wins, and this extension is an idempotent no-op.
        services.TryAddSingleton<IMcpAuthTokenProvider, GageMcpAuthTokenProvider>();
        return services;
    }

    /// <summary>
    /// Registers the Gage model registry: the host's fetch of Pulse's effective model catalog, resolved per
    /// model call. <paramref name="configuration"/> binds the <c>GageAgent</c> options from <paramref name="sectionPath"/>.
    ///
    /// How the host receives the catalog is <paramref name="propagation"/>: <see cref="GageCatalogPropagation.Push"/>
    /// (the default) registers <see cref="HttpGageCatalogSource"/> and the Pulse→host change push subscription;
    /// <see cref="GageCatalogPropagation.InProcess"/> registers neither and instead requires an
    /// <see cref="IGageCatalogSource"/> already registered in the same process.
    ///
    /// Registers <see cref="GageModelRegistry"/> as the <see cref="IAgentModelResolver"/> and <see cref="IAgentModelCatalog"/>,
    /// and a hosted service that initializes it at startup.
    ///
    /// <paramref name="hostAuthenticated"/>: when <c>false</c> the registry options are disabled.
    /// </summary>
    public static IServiceCollection AddGageModelRegistry(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionPath,
        string pulseEndpoint,
        GageCatalogPropagation propagation = GageCatalogPropagation.Push,
        bool hostAuthenticated = true)
    {
        var options = new GageAgentOptions();
        configuration.GetSection(sectionPath).Bind(options);
        // This can only turn the registry off. A section that sets Enabled false stays disabled
        // even for an authenticated host.
        options.Enabled &= hostAuthenticated;
        services.AddSingleton(options);

        if (propagation is GageCatalogPropagation.Push)
        {
            // TryAdd: a catalog source registered earlier takes precedence over the HTTP source.
            services.TryAddSingleton<IGageCatalogSource>(sp => new HttpGageCatalogSource(
                pulseEndpoint,
                new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
                sp.GetRequiredService<IGageTokenProvider>(),
                sp.GetRequiredService<ILogger<HttpGageCatalogSource>>()));
            services.AddSingleton(sp => new GageCatalogPushSubscription(
                pulseEndpoint,
                sp.GetRequiredService<IGageTokenProvider>(),
                sp.GetRequiredService<GageModelRegistry>(),
                sp.GetRequiredService<ILogger<GageCatalogPushSubscription>>()));
        }
        else if (!services.Any(d => d.ServiceType == typeof(IGageCatalogSource)))
        {
            throw new InvalidOperationException(
                "AddGageModelRegistry(GageCatalogPropagation.InProcess) requires an IGageCatalogSource to be registered first: Pulse resolves its own catalog in-process, never over HTTP against itself.");
        }

        services.AddSingleton(sp => new GageModelRegistry(
            options,
            pulseEndpoint,
            sp.GetRequiredService<IGageCatalogSource>(),
            sp,
            sp.GetRequiredService<ILogger<GageModelRegistry>>()));
        // Both interfaces forward to the one GageModelRegistry singleton, so resolver and catalog
        // share the same state.
        services.AddSingleton<IAgentModelResolver>(sp => sp.GetRequiredService<GageModelRegistry>());
        services.AddSingleton<IAgentModelCatalog>(sp => sp.GetRequiredService<GageModelRegistry>());
        // The push subscription is resolved only in Push mode, because only that mode registers
        // it. In InProcess mode it is passed as null.
        services.AddHostedService(sp => new GageModelRegistryInitializerHostedService(
            sp.GetRequiredService<GageModelRegistry>(),
            options,
            configuration,
            sectionPath,
            sp.GetRequiredService<ILogger<GageModelRegistryInitializerHostedService>>(),
            propagation: propagation,
            push: propagation is GageCatalogPropagation.Push ? sp.GetRequiredService<GageCatalogPushSubscription>() : null,
            hostAuthenticated: hostAuthenticated));

        return services;
    }

    private static IChatClient CreateChatClient(AgentModelConfig.ModelEntry entry) => entry.Provider.ToLowerInvariant() switch
    {
        "anthropic" => CreateAnthropicClient(entry),
        "ollama"    => CreateOllamaClient(entry),
        "openai"    => CreateOpenAIClient(entry),
        _           => throw new InvalidOperationException($"Unsupported agent model provider: '{entry.Provider}'. Supported: Anthropic, OpenAI, Ollama, Gage.")
    };

    private static void RegisterGageChatClient(
        IServiceCollection services,
        AgentModelDiagnostics diagnostics,
        string key,
        AgentModelConfig.ModelEntry entry)
    {
        // Validation runs when services are registered, so a bad Gage entry is reported before
        // anything tries to resolve it.
        var configurationError = ValidateGageEntry(key, entry);
        if (configurationError is not null)
        {
            // Reported through the diagnostics, not thrown: a misconfigured Gage entry must not abort host DI
            // construction, and the other registered models stay resolvable.
            diagnostics.Entries.Add(log => log.LogWarning("{ConfigurationError}", configurationError));
            return;
        }

        // The return value is ignored because ValidateGageEntry has already rejected any wire that
        // fails to parse.
        GageWireParser.TryParse(entry.Wire, out var wire);
        // The front door URL is only logged; the clients below build their own paths from the
        // proxy base.
        var frontDoor = wire == GageWire.OpenAi ? "/v1/chat/completions" : "/v1/messages";
        var frontDoorUrl = GageProxyBase(entry.Endpoint!) + frontDoor;
        diagnostics.Entries.Add(log => log.LogInformation(
            "{Component} model '{ModelKey}' wire: {Wire}, front door: {FrontDoor}",
            Component, key, wire, frontDoorUrl));

        // Late-bound: the client is built when the keyed service is first resolved.
        services.AddKeyedSingleton<IChatClient>(key, (sp, _) => CreateGageChatClient(
            entry.Endpoint!, entry.ModelId, wire, sp,
            entry.ThinkingEnabled, entry.ThinkingBudgetTokens, entry.PromptCachingEnabled));
    }

    /// <summary>
    /// The configuration error for a Gage model entry, or <see langword="null"/> when it is valid.
    /// A Gage entry is configuration, not credential: wire, endpoint, and handle live here.
    /// </summary>
    internal static string? ValidateGageEntry(string key, AgentModelConfig.ModelEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Endpoint))
            return $"Gage model '{key}' configuration error: a Gage model entry needs Endpoint set to the Pulse host's base address (e.g. https://pulse:5000). The entry was skipped.";

        if (!GageModelHandle.TryParse(entry.ModelId, out _))
            return $"Gage model '{key}' configuration error: ModelId '{entry.ModelId}' is not a Gage model handle - "
                 + "expected 'providerId/logicalModelId' with lowercase URL-safe segments (e.g. anthropic-prod/fast). The entry was skipped.";

        if (!GageWireParser.TryParse(entry.Wire, out _))
            return $"Gage model '{key}' configuration error: Wire '{entry.Wire}' is not a supported Gage wire - "
                 + "use 'anthropic' (the default when omitted) or 'openai'. The entry was skipped.";

        return null;
    }

    /// <summary>
    /// Builds a model call client against Pulse's Gage proxy front door for <paramref name="handle"/>:
    /// the host's own SDK client speaks its own wire, but the base address is Pulse's proxy and the token is Gage's —
    /// so provider credentials never reach the host.
    ///
    /// <paramref name="wire"/> selects the OpenAI or the Anthropic client.
    /// </summary>
    internal static IChatClient CreateGageChatClient(
        string pulseEndpoint,
        string handle,
        GageWire wire,
        IServiceProvider serviceProvider,
        bool? thinkingEnabled = null,
        int? thinkingBudgetTokens = null,
        bool? promptCachingEnabled = null)
    {
        // GetService is used instead of GetRequiredService so that a missing registration gets a
        // message naming the setup call that fixes it.
        var tokenProvider = serviceProvider.GetService<IGageTokenProvider>()
            ?? throw new InvalidOperationException(
                $"Agent model '{handle}' declares Provider 'Gage' but no IGageTokenProvider is registered. "
                + $"Register one via AddGageTokenProvider(...) with the host's Pulse client credentials.");

        // The execution context is resolved once, when the keyed client is first built, and is
        // captured in the handler for every later request.
        var context = serviceProvider.GetRequiredService<IAgentExecutionContext>();
        var authHandler = new GageAuthHandler(tokenProvider, context, serviceProvider.GetRequiredService<ILogger<GageAuthHandler>>())
        {
            InnerHandler = new HttpClientHandler()
        };

        // Chat exchanges must not inherit HttpClient's default 100s timeout: Pulse's response holds until the
        // upstream response fully arrives.
        var http = new HttpClient(authHandler) { Timeout = Timeout.InfiniteTimeSpan };

        var proxyBase = GageProxyBase(pulseEndpoint);
        // Only the Anthropic wire gets thinking and prompt-caching options. The OpenAI-wire client
        // is returned as it is.
        return wire == GageWire.OpenAi
            ? new OpenAIClient(
                    new ApiKeyCredential(GagePlaceholderApiKey),
                    new OpenAIClientOptions { Endpoint = new Uri(proxyBase + "/v1"), Transport = new HttpClientPipelineTransport(http) })
                .GetChatClient(handle).AsIChatClient()
            : new AnthropicClient { BaseUrl = proxyBase, HttpClient = http }.AsIChatClient(handle)
                .AsBuilder().ConfigureOptions(o => ConfigureGageRequest(o, handle, thinkingEnabled, thinkingBudgetTokens, promptCachingEnabled)).Build();
    }

    /// <summary>
    /// The base address of Pulse's Gage proxy under the given Pulse endpoint.
    /// </summary>
    private static string GageProxyBase(string pulseEndpoint)
        => pulseEndpoint?.TrimEnd('/') + "/api/gage/proxy";

    /// <summary>
    /// Unlike EnableExtendedThinking, this never checks the model id. Every enabled Gage
    /// Anthropic-wire model gets adaptive thinking, and it never gets a budget_tokens config.
    /// </summary>
    internal static void ConfigureGageThinking(ChatOptions opts, string handle, bool? thinkingEnabled, int? thinkingBudgetTokens)
    {
        // Mirror the Anthropic path: configure thinking unless the entry disables it.
        if (thinkingEnabled == false)
            return;

        // The same 8192 fallback as the direct path, so the raw request always carries MaxTokens.
        var maxTokens = opts.MaxOutputTokens ?? DefaultMaxOutputTokensWhenUnset;
        var thinkingEffort = MapBudgetToEffort(thinkingBudgetTokens ?? ModerateThinkingBudgetTokens);

        // A Gage model always gets adaptive thinking with an effort level.
        opts.RawRepresentationFactory = _ => new MessageCreateParams
        {
            Model = (ApiEnum<string, Model>)handle,
            MaxTokens = maxTokens,
            Messages = [],
            Thinking = AdaptiveThinkingWithSummarizedDisplay(),
            OutputConfig = new OutputConfig { Effort = (ApiEnum<string, Effort>)thinkingEffort }
        };
    }

    internal static void ConfigureGageRequest(
        ChatOptions opts,
        string handle,
        bool? thinkingEnabled,
        int? thinkingBudgetTokens,
        bool? promptCachingEnabled)
    {
        // An Anthropic-wire Gage model needs the same per-request shaping as a direct Anthropic model —
        // thinking, and server-side prompt caching.
        ConfigureGageThinking(opts, handle, thinkingEnabled, thinkingBudgetTokens);
        ApplyPromptCaching(opts, handle, promptCachingEnabled);
    }

    /// <summary>
    /// Server-side prompt caching, shared by the Anthropic and Gage paths. Unless disabled, the request is marked
    /// with an ephemeral <c>cache_control</c>. A merging factory: a MessageCreateParams from an earlier factory is
    /// cloned with cache_control; otherwise a minimal MessageCreateParams for the model is created with it.
    /// </summary>
    internal static void ApplyPromptCaching(ChatOptions opts, string modelOrHandle, bool? promptCachingEnabled)
    {
        if (promptCachingEnabled == false)
            return;
        // Order matters here. This wraps whatever factory is already set, so it has to run after
        // the thinking step. If it ran first, the thinking step would assign a new factory over it
        // and the cache_control would be lost.
        var previous = opts.RawRepresentationFactory;
        var maxTokens = opts.MaxOutputTokens ?? DefaultMaxOutputTokensWhenUnset;
        opts.RawRepresentationFactory = client =>
        {
            // Keeps whatever the earlier factory produced, including its thinking settings, and
            // only adds cache_control. A result that is not a MessageCreateParams is dropped, and
            // a minimal request for the model is used in its place.
            var createParams = previous?.Invoke(client) as MessageCreateParams ?? new MessageCreateParams { Model = (ApiEnum<string, Model>)modelOrHandle, MaxTokens = maxTokens, Messages = [] };
            return createParams with { CacheControl = new CacheControlEphemeral() };
        };
    }

    internal static IChatClient CreateAnthropicClient(AgentModelConfig.ModelEntry entry)
    {
        // An empty ApiKey falls back to the SDK's default credential lookup.
        var client = string.IsNullOrEmpty(entry.ApiKey)
            ? new AnthropicClient() // Default options read from ANTHROPIC_API_KEY environment variable
            : new AnthropicClient { ApiKey = entry.ApiKey };
        var modelId = entry.ModelId;

        return client.AsIChatClient(modelId)
            .AsBuilder()
            .ConfigureOptions(opts => ConfigureAnthropicRequest(opts, entry))
            .Build();
    }

    /// <summary>
    /// Configures extended-thinking parameters on ChatOptions only when not disabled in config.
    /// Default (unset) = moderate thinking budget. An explicit false skips configuration entirely,
    /// for models that do not support the thinking config.
    /// </summary>
    internal static void ConfigureThinking(ChatOptions opts, AgentModelConfig.ModelEntry entry)
    {
        // Only an explicit false skips configuration here; null means the moderate 16000 budget.
        if (entry.ThinkingEnabled == false)
            return; // Not supported on this model — leave ChatOptions unchanged

        var budget = entry.ThinkingBudgetTokens ?? ModerateThinkingBudgetTokens;
        EnableExtendedThinking(opts, entry.ModelId, budget);
    }

    internal static void ConfigureAnthropicRequest(ChatOptions opts, AgentModelConfig.ModelEntry entry)
    {
        // Thinking goes first so that ApplyPromptCaching can wrap its factory. Swapping these two
        // lines would drop caching for every model that has thinking configured.
        ConfigureThinking(opts, entry);
        ApplyPromptCaching(opts, entry.ModelId, entry.PromptCachingEnabled);
    }

    internal static void EnableExtendedThinking(
        ChatOptions opts,
        string modelId,
        int requestedThinkingBudgetTokens = ModerateThinkingBudgetTokens)
    {
        // The 8192 fallback applies when the caller left MaxOutputTokens unset. It is also the
        // base for the budget clamp below.
        var maxTokens = opts.MaxOutputTokens ?? DefaultMaxOutputTokensWhenUnset;

        if (ModelUsesAdaptiveThinking(modelId))
        {
            // Models using adaptive thinking reject ThinkingConfigEnabled with budget_tokens. Adaptive needs both
            // knobs: "display":"summarized" to get thinking-summary events back, and effort in place of the
            // budget-token dial.
            var effort = MapBudgetToEffort(requestedThinkingBudgetTokens);
            // This replaces any earlier RawRepresentationFactory outright. The budget only picks
            // the effort level and is not sent itself.
            opts.RawRepresentationFactory = _ => new MessageCreateParams
            {
                Model = (ApiEnum<string, Model>)modelId,
                MaxTokens = maxTokens,
                Messages = [],
                Thinking = AdaptiveThinkingWithSummarizedDisplay(),
                OutputConfig = new OutputConfig { Effort = (ApiEnum<string, Effort>)effort }
            };
            return;
        }

        // Older models keep the budget-tokens dial. The API requires budget_tokens
        // to be >= 1024 AND strictly less than max_tokens; MEAI.Anthropic does not enforce it, so
        // clamp here rather than letting Anthropic reject an out-of-range value.
        var thinkingBudget = Math.Max(MinThinkingBudgetTokens, Math.Min(requestedThinkingBudgetTokens, maxTokens - MinAnswerReserveTokens));

        opts.RawRepresentationFactory = _ => new MessageCreateParams
        {
            Model = (ApiEnum<string, Model>)modelId,
            MaxTokens = maxTokens,
            Messages = [],
            Thinking = new ThinkingConfigEnabled { BudgetTokens = thinkingBudget }
        };
    }

    private static ThinkingConfigAdaptive AdaptiveThinkingWithSummarizedDisplay()
        => new(new Dictionary<string, System.Text.Json.JsonElement>
        {
            // "summarized" is set through the raw JSON values the SDK accepts.
            ["type"] = System.Text.Json.JsonSerializer.SerializeToElement("adaptive"),
            ["display"] = System.Text.Json.JsonSerializer.SerializeToElement("summarized"),
        });

    /// <summary>
    /// Example: "claude-3-5-sonnet" gives false through the prefix check, "claude-sonnet-5" gives
    /// true, "claude-opus-4-7" gives true and "claude-opus-4-1" gives false.
    /// </summary>
    internal static bool ModelUsesAdaptiveThinking(string modelId)
    {
        // An empty or blank id counts as adaptive, the same as an unknown family.
        if (string.IsNullOrWhiteSpace(modelId))
            return true;

        var id = modelId.Trim().ToLowerInvariant();
        // Legacy prefixes are checked before family parsing. These ids put the version before the
        // family, so parsing would not read them correctly.
        if (id.StartsWith("claude-3-") || id.StartsWith("claude-3.") || id.StartsWith("claude-2") || id.StartsWith("claude-instant"))
            return false;

        var (family, major, minor) = ParseFamilyVersion(id);
        return family switch
        {
            "sonnet" => major >= 5,
            "haiku"  => major >= 5,
            "opus"   => major > 4 || (major == 4 && minor >= 7),
            _        => true // unknown new family: prefer the non-deprecated default
        };
    }

    // Pulls "<family>-<major>" (or "<family>-<major>-<minor>") out of a Claude model id regardless of where
    // the version appears in the string, e.g. "claude-haiku-4-7" → ("haiku", 4, 7). Returned tuple's minor is
    // 0 when the id only carries "<family>-<major>". Family is the empty string for ids without a known
    // family; the caller treats empty as "unknown family" and falls back to adaptive.
    private static (string Family, int Major, int Minor) ParseFamilyVersion(string id)
    {
        // RemoveEmptyEntries means doubled or trailing dashes do not produce empty tokens. The
        // first family token found wins, and a missing or non-numeric version part reads as 0.
        var tokens = id.Split('-', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < tokens.Length; i++)
        {
            if (tokens[i] is not ("sonnet" or "opus" or "haiku"))
                continue;
            var major = i + 1 < tokens.Length && int.TryParse(tokens[i + 1], out var maj) ? maj : 0;
            var minor = i + 2 < tokens.Length && int.TryParse(tokens[i + 2], out var min) ? min : 0;
            return (tokens[i], major, minor);
        }
        return (string.Empty, 0, 0);
    }

    /// <summary>
    /// Example mappings: the default 16000 gives Medium, 8000 gives Low, 24001 gives High, and
    /// anything above 48000 gives XHigh. The ranges are inclusive at their upper bound.
    /// </summary>
    private static Effort MapBudgetToEffort(int requestedThinkingBudgetTokens) => requestedThinkingBudgetTokens switch
    {
        <= 8_000  => Effort.Low,
        <= 24_000 => Effort.Medium,
        <= 48_000 => Effort.High,
        _         => Effort.Xhigh,
    };

    internal static IChatClient CreateOllamaClient(AgentModelConfig.ModelEntry entry)
    {
        // With no Endpoint set, the client uses the local Ollama default port.
        IChatClient client = new OllamaApiClient(
            new Uri(string.IsNullOrEmpty(entry.Endpoint) ? "http://localhost:11434" : entry.Endpoint), entry.ModelId);

        // When no tuning is configured, the bare client is returned with no options pipeline
        // around it.
        if (!entry.Temperature.HasValue && !entry.TopP.HasValue && !entry.TopK.HasValue && !entry.NumCtx.HasValue)
            return client;

        // Inference tuning travels in ChatOptions: per-request options win over the client's.
        return client.AsBuilder()
            .ConfigureOptions(opts =>
            {
                if (entry.Temperature.HasValue) opts.Temperature = entry.Temperature;
                if (entry.TopP.HasValue) opts.TopP = entry.TopP;
                if (entry.TopK.HasValue) opts.TopK = entry.TopK;
                // NumCtx has no ChatOptions property, so it goes through the Ollama-specific
                // option.
                if (entry.NumCtx.HasValue)
                    opts.AddOllamaOption(OllamaOption.NumCtx, entry.NumCtx.Value);
            })
            .Build();
    }

    private static IChatClient CreateOpenAIClient(AgentModelConfig.ModelEntry entry)
    {
        var openAIClient = new OpenAIClient(entry.ApiKey!);
        return openAIClient.GetChatClient(entry.ModelId).AsIChatClient();
    }
}
