/*
 * Registers the Atlas agent tool providers, the branch selection services and the context
 * provider, all as singletons. The IToolProvider registrations accumulate, so resolving every
 * IToolProvider yields each one in the order registered here. AgentBranchScopeDecorator is
 * resolved through AgentBranchResolver, which in turn needs the branch catalog and choices
 * registered beside it.
 */
namespace Selravo.Atlas.Infrastructure.Agent;

using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Infrastructure.McpTools;
using Selravo.Core.Agent.Abstractions;

public static class AgentDependencyInjection
{
    public static IServiceCollection AddAtlasAgentTools(this IServiceCollection services)
    {
        // Registered only under its concrete type, so consumers must request
        // BranchScopedDomainReader itself, not an interface.
        services.AddSingleton<BranchScopedDomainReader>();
        services.AddSingleton<IToolProvider, OntologyToolProvider>();
        services.AddSingleton<IToolProvider, OntologyWriteToolProvider>();
        services.AddSingleton<IToolProvider, InstanceMapToolProvider>();
        services.AddSingleton<IToolProvider, InstanceMapWriteToolProvider>();
        services.AddSingleton<IToolProvider, CypherToolProvider>();
        services.AddSingleton<IToolProvider, DomainToolProvider>();
        services.AddSingleton<IToolProvider, DomainLifecycleToolProvider>();
        services.AddSingleton<IToolProvider, LibraryToolProvider>();
        services.AddSingleton<IToolProvider, LibraryWriteToolProvider>();
        services.AddSingleton<IAgentBranchCatalog, AgentBranchCatalog>();
        services.AddSingleton<AgentBranchChoices>();
        services.AddSingleton<AgentBranchResolver>();
        // As a singleton, the decorator keeps the context and setter it received at construction
        // for its whole lifetime.
        services.AddSingleton<IAgentToolDecorator, AgentBranchScopeDecorator>();
        services.AddSingleton<IToolProvider, BranchToolProvider>();
        services.AddSingleton<IContextProvider, DomainContextProvider>();
        return services;
    }
}
