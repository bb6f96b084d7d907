/*
 * Registers the agent runtime's services, tool providers, hosted services and configuration-bound
 * options in a service collection. The overload taking a configure delegate builds and registers
 * AgentOptions first, filling in default agent and skill folders, and then calls the section-paths
 * overload. That overload fills in the rest and takes each options section path from the given
 * GageSectionPaths. The TryAdd registrations leave in place any service of that type registered
 * earlier, so a host can supply its own. The three built-in process tool providers are wrapped in
 * a role check when AgentOptions names a required role.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Agents;
using Selravo.Core.Agent.Mcp;
using Selravo.Core.Agent.Runtime;
using Selravo.Core.Agent.Skills;
using Selravo.Core.Agent.Tools;
using Selravo.Core.Agent.Tools.Internal;
using Selravo.Core.Agent.UiMap;

namespace Selravo.Core.Agent;

public static class DependencyInjection
{
    public static IServiceCollection AddSelravoAgent(
        this IServiceCollection services,
        GageSectionPaths? sections = null)
    {
        // With no paths given, guardrails bind from "Agent:Guardrails", and resilience and
        // dictation bind the same way.
        sections ??= GageSectionPaths.AgentRoot;
        services.AddSingleton<IThreadStore, JsonThreadStore>();
        services.AddSingleton<ISessionStore, JsonSessionStore>();
        services.AddSingleton<ISessionFileStore, FileSystemSessionFileStore>();
        services.AddSingleton<ISkillFileStore, SkillFileStore>();
        services.TryAddSingleton<ITranscriptionService, WhisperTranscriptionService>();
        services.AddHostedService<SessionFileReaperHostedService>();
        services.AddSingleton<IContextAssembler, ContextAssemblyService>();
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IContextProvider, TimeContextProvider>();
        services.AddSingleton<IToolProvider, Tools.CurrentTimeToolProvider>();
        services.AddSingleton<IAgentRuntime, MafAgentRuntime>();
        services.AddSingleton<IAgentFactory, AgentFactory>();
        services.TryAddSingleton<IAgentModelResolver, KeyedServiceAgentModelResolver>();
        services.AddSingleton<ISkillRegistry, SkillRegistry>();
        services.AddSingleton<IAgentRegistry, AgentRegistry>();
        services.AddSingleton<AgentAuthoringService>();
        services.AddSingleton<SkillAuthoringService>();
        // Plain AddSingleton appends, so every IToolProvider registered here is kept, and
        // resolving the enumerable yields them all.
        services.AddSingleton<IToolProvider, SkillToolProvider>();
        services.AddSingleton<IToolProvider, AgentToolProvider>();
        services.AddSingleton<IToolProvider, AgentWriteToolProvider>();
        services.AddSingleton<IToolProvider, SkillWriteToolProvider>();
        services.TryAddSingleton(new UiMapOptions());
        services.AddSingleton<IUiMapRegistry, UiMapRegistry>();
        services.AddSingleton<IToolProvider, UiMapToolProvider>();
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<IScriptExecutor, ScriptExecutor>();
        AddBuiltInProcessTool<ScriptToolProvider>(services);
        AddBuiltInProcessTool<BashToolProvider>(services);
        AddBuiltInProcessTool<FileSystemToolProvider>(services);
        services.AddSingleton<IMcpServerConnector, DefaultMcpServerConnector>();
        services.AddSingleton<McpClientRegistry>();
        services.AddHostedService<McpClientInitializerHostedService>();
        services.AddSingleton<IToolProvider, McpClientToolProvider>();
        services.AddSingleton<AgentExecutionContext>();
        // Both interfaces forward to the one concrete singleton, so a value set through the setter
        // is visible to readers; registering each interface on its own would create separate
        // instances.
        services.AddSingleton<IAgentExecutionContext>(sp => sp.GetRequiredService<AgentExecutionContext>());
        services.AddSingleton<IAgentExecutionContextSetter>(sp => sp.GetRequiredService<AgentExecutionContext>());
        services.AddSingleton<AgentWorkspaceGuardrails>();
        services.AddOptions<AgentGuardrailsOptions>().BindConfiguration(sections.Guardrails);
        // The configure overload registers its AgentOptions before calling this method, so this
        // empty instance is added only when no options were registered.
        services.TryAddSingleton(new AgentOptions());
        // The path string is computed now, while the factory below runs only when the options are
        // first resolved.
        var resilienceSection = sections.Resilience;
        services.TryAddSingleton(sp =>
        {
            var o = new AgentResilienceOptions();
            // When no IConfiguration is registered, the defaults are kept unbound.
            var cfg = sp.GetService<IConfiguration>();
            cfg?.GetSection(resilienceSection).Bind(o);
            // Validation runs inside the factory, so invalid values throw from whichever call
            // first resolves these options.
            o.Validate();
            return o;
        });
        services.AddHostedService<AgentResilienceOptionsStartupValidator>();
        var dictationSection = sections.Dictation;
        services.TryAddSingleton(sp =>
        {
            var o = new AgentDictationOptions();
            var cfg = sp.GetService<IConfiguration>();
            cfg?.GetSection(dictationSection).Bind(o);
            o.Validate();
            return o;
        });
        services.AddHostedService<AgentDictationOptionsStartupValidator>();
        return services;
    }

    public static IServiceCollection AddSelravoAgent(
        this IServiceCollection services,
        Action<AgentOptions> configure,
        GageSectionPaths? sections = null)
    {
        var options = new AgentOptions();
        // The delegate runs immediately, at registration time, not at resolution.
        configure(options);
        // A host that names no folders gets the layout its readiness checklist describes: built-in
        // definitions shipped with the build output, the user's own under its data path (last root).
        if (options.DataDirectory is { } data)
        {
            // A list the host already filled is kept as given. For example, DataDirectory "/data"
            // with no agent folders yields the base directory's "agents" folder followed by
            // "/data/agents".
            if (options.AgentDirectories.Count == 0)
                options.AgentDirectories = [Path.Combine(AppContext.BaseDirectory, "agents"), Path.Combine(data, "agents")];
            if (options.SkillDirectories.Count == 0)
                options.SkillDirectories = [Path.Combine(AppContext.BaseDirectory, "skills"), Path.Combine(data, "skills")];
        }
        // Registered before the call below so its fallback AgentOptions registration is skipped.
        services.AddSingleton(options);
        return services.AddSelravoAgent(sections);
    }

    private static void AddBuiltInProcessTool<TProvider>(IServiceCollection services)
        where TProvider : class, IToolProvider
    {
        services.AddSingleton<IToolProvider>(sp =>
        {
            // ActivatorUtilities fills the provider's constructor arguments from the container, so
            // TProvider need not be registered itself.
            var provider = ActivatorUtilities.CreateInstance<TProvider>(sp);
            var requiredRole = sp.GetRequiredService<AgentOptions>().BuiltInToolsRequiredRole;
            // A null, empty or whitespace role leaves the provider unwrapped.
            if (!string.IsNullOrWhiteSpace(requiredRole))
                return new RoleRestrictedToolProvider(provider, requiredRole);
            return provider;
        });
    }
}
