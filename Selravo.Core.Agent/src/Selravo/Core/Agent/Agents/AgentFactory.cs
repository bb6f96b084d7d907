using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;
using Selravo.Core.Agent.Tools;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Assembles a <see cref="ChatClientAgent"/> from an <see cref="AgentManifest"/>: resolves
/// the chat client, the working context, and the opted-in toolset.
/// </summary>
public class AgentFactory : IAgentFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IAgentModelResolver _modelResolver;
    private readonly IEnumerable<IToolProvider> _toolProviders;
    private readonly IContextAssembler _contextAssembler;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IAgentExecutionContext _executionContext;
    private readonly AgentResilienceOptions _resilienceOptions;
    private readonly IReadOnlyList<IAgentToolDecorator> _toolDecorators;

    // resilienceOptions falls back to default options when null. Tool-decorators defaults to empty.
    // Both declared last so hand-built factories with six positional args keep working.
    public AgentFactory(
        IServiceProvider serviceProvider,
        IAgentModelResolver modelResolver,
        IEnumerable<IToolProvider> toolProviders,
        IContextAssembler contextAssembler,
        ILoggerFactory loggerFactory,
        IAgentExecutionContext executionContext,
        AgentResilienceOptions? resilienceOptions = null,
        IEnumerable<IAgentToolDecorator>? toolDecorators = null)
    {
        _serviceProvider = serviceProvider;
        _modelResolver = modelResolver;
        _toolProviders = toolProviders;
        _contextAssembler = contextAssembler;
        _loggerFactory = loggerFactory;
        _executionContext = executionContext;
        _resilienceOptions = resilienceOptions ?? new AgentResilienceOptions();
        _toolDecorators = toolDecorators?.ToArray() ?? [];
    }

    /// <summary>
    /// Builds an agent from a manifest, optionally with parameter overrides and runtime-injected
    /// tools. Startup callers resolve it by name from the registry and pass none; per-dispatch
    /// callers (scheduled tasks) pass the dispatch's parameters and per-run tools (e.g. an
    /// approved-proposals scope).
    /// </summary>
    public async Task<ChatClientAgent> CreateAgentAsync(
        AgentManifest manifest,
        IDictionary<string, string>? parameters = null,
        IList<AITool>? additionalTools = null,
        CancellationToken ct = default)
    {
        var chatClient = this._modelResolver.ResolveChatClient(manifest);
        chatClient = new ChatClientBuilder(chatClient)
            .UseFunctionInvocation(this._loggerFactory, c =>
            {
                // The manifest's effective limit caps how many tool-call rounds one request may
                // run before the invocation loop stops.
                c.MaximumIterationsPerRequest = manifest.EffectiveMaxToolRounds;
            })
            .Build(this._serviceProvider);

        // Decorators run before truncation, so the size cap applies to the decorated tool's
        // result; tools added by the caller after this are neither decorated nor truncated.
        var tools = ToolResultTruncatingFunction.WrapAll(
            this.Decorate(ToolScopeResolver.Resolve(manifest.Tools, this._toolProviders, this._executionContext)),
            this._resilienceOptions.ToolResultMaxCharsOrNull);
        if (additionalTools is { Count: > 0 })
            tools.AddRange(additionalTools);

        // A missing parameter set becomes an empty dictionary, so the assembler never receives
        // null.
        var context = await this._contextAssembler.AssembleContextAsync(parameters ?? new Dictionary<string, string>(), ct);

        // A manifest loaded from metadata only has a null body, which gives an agent with no base
        // instructions apart from any guidance and context.
        var instructions = manifest.Body ?? string.Empty;

        // Append the tool discovery guidance when one is rendered for the toolset.
        var discoveryGuidance = DiscoveryGuidance.Render(tools);
        // Guidance goes before the context, each separated by a blank line, so the order of the
        // prompt is body, guidance, context.
        if (discoveryGuidance != null)
            instructions += "\n\n" + discoveryGuidance;

        // An empty or null context adds nothing, not even a separator.
        if (!string.IsNullOrEmpty(context))
            instructions += "\n\n" + context;

        return new ChatClientAgent(chatClient, instructions, manifest.Name, manifest.Description, tools, this._loggerFactory, this._serviceProvider);
    }

    // Identity when no decorators are registered — the tools are passed through untouched.
    private IEnumerable<AITool> Decorate(IEnumerable<AITool> tools)
        => this._toolDecorators.Count == 0
            ? tools
            : tools.Select(tool => tool is AIFunction fn ? this._toolDecorators.Aggregate(fn, (current, decorator) => decorator.Decorate(current)) : tool);
}
