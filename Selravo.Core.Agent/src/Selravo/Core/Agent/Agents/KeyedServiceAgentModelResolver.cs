using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Resolves the model for an agent from DI-registered IChatClient keyed services.
/// </summary>
public sealed class KeyedServiceAgentModelResolver : IAgentModelResolver
{
    private readonly IServiceProvider _serviceProvider;
    private readonly AgentOptions _options;

    public KeyedServiceAgentModelResolver(IServiceProvider serviceProvider, AgentOptions options)
    {
        _serviceProvider = serviceProvider;
        _options = options;
    }

    public IChatClient ResolveChatClient(AgentManifest manifest)
    {
        // Use the agent's declared model, falling back to the default model key
        var modelKey = manifest.Model ?? _options.DefaultModelKey;

        // Throws if no IChatClient is registered under the key, so a manifest naming an
        // unregistered model fails at resolution rather than at first call.
        return _serviceProvider.GetRequiredKeyedService<IChatClient>(modelKey);
    }
}
