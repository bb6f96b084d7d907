using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Host-side wiring for Selravo Agent Runtime HTTP endpoints.
/// </summary>
public static class AgentApiExtensions
{
    /// <summary>
    /// Adds a host-default <see cref="IAgentReadinessProbe"/> and
    /// <see cref="IAgentModelCatalog"/> unless the host has already registered them.
    /// </summary>
    public static IServiceCollection AddSelravoAgentApi(this IServiceCollection services)
    {
        // TryAdd leaves an earlier host registration in place, so hosts must register their own
        // probe before calling this; a later registration would add a second one.
        services.TryAddSingleton<IAgentReadinessProbe, OptimisticAgentReadinessProbe>();
        services.TryAddSingleton<IAgentModelCatalog, UnmanagedAgentModelCatalog>();
        return services;
    }

    /// <summary>
    /// Maps the generic runtime API surface.
    /// </summary>
    public static IEndpointRouteBuilder MapSelravoAgentEndpoints(this IEndpointRouteBuilder app)
    {
        AgentEndpoints.MapAgentEndpoints(app);
        UiMapEndpoints.MapUiMapEndpoints(app);
        AgentSessionEndpoints.MapAgentSessionEndpoints(app);
        // Without a route group, authoring and skill endpoints share whatever conventions the host
        // applies to the builder.
        AgentEndpoints.MapAgentAuthoringEndpoints(app);
        SkillEndpoints.MapSkillAuthoringEndpoints(app);
        AgentSessionFileEndpoints.MapAgentSessionFileEndpoints(app);
        AgentTranscriptionEndpoints.MapAgentTranscriptionEndpoints(app);
        return app;
    }

    /// <summary>
    /// Maps the generic runtime API surface inside a host-supplied route group so
    /// callers can attach authentication, authorization, caching, or rate-limiting
    /// policies centrally.
    /// </summary>
    public static IEndpointRouteBuilder MapSelravoAgentEndpoints(
        this IEndpointRouteBuilder app,
        Action<IEndpointConventionBuilder> configureSurface)
    {
        ArgumentNullException.ThrowIfNull(configureSurface);

        // An empty-prefix group keeps every route at its unprefixed path; the group exists only so
        // conventions from configureSurface apply to all endpoints mapped into it.
        var group = app.MapGroup(string.Empty);
        // The callback runs before any endpoint is mapped, on the group builder, so conventions
        // added here reach every endpoint below.
        configureSurface(group);

        AgentEndpoints.MapAgentEndpoints(group);
        UiMapEndpoints.MapUiMapEndpoints(group);
        AgentSessionEndpoints.MapAgentSessionEndpoints(group);
        AgentEndpoints.MapAgentAuthoringEndpoints(group);
        SkillEndpoints.MapSkillAuthoringEndpoints(group);
        AgentSessionFileEndpoints.MapAgentSessionFileEndpoints(group);
        AgentTranscriptionEndpoints.MapAgentTranscriptionEndpoints(group);
        // Returns the original builder, not the group, so callers chaining further mappings stay
        // outside these conventions.
        return app;
    }

    /// <summary>
    /// Maps the generic runtime API with separate route-group conventions for
    /// standard runtime surfaces and authoring/validation surfaces.
    /// </summary>
    public static IEndpointRouteBuilder MapSelravoAgentEndpoints(
        this IEndpointRouteBuilder app,
        Action<IEndpointConventionBuilder> configureStandardSurface,
        Action<IEndpointConventionBuilder> configureAuthoring)
    {
        ArgumentNullException.ThrowIfNull(configureStandardSurface);
        ArgumentNullException.ThrowIfNull(configureAuthoring);

        var standardGroup = app.MapGroup(string.Empty);
        configureStandardSurface(standardGroup);

        AgentEndpoints.MapAgentEndpoints(standardGroup);
        UiMapEndpoints.MapUiMapEndpoints(standardGroup);
        AgentSessionEndpoints.MapAgentSessionEndpoints(standardGroup);
        AgentSessionFileEndpoints.MapAgentSessionFileEndpoints(standardGroup);
        AgentTranscriptionEndpoints.MapAgentTranscriptionEndpoints(standardGroup);

        // A second empty-prefix group lets authoring endpoints carry their own conventions; they
        // do not inherit the standard surface's policies, so configureAuthoring must attach any
        // authentication it needs.
        var authoringGroup = app.MapGroup(string.Empty);
        configureAuthoring(authoringGroup);
        AgentEndpoints.MapAgentAuthoringEndpoints(authoringGroup);
        SkillEndpoints.MapSkillAuthoringEndpoints(authoringGroup);
        return app;
    }
}
