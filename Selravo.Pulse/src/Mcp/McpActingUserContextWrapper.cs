using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;

namespace Selravo.Pulse.Mcp;

/// <summary>
/// Per-request <see cref="AIFunction"/> decorator that, before delegating to the inner registry
/// function, resolves the calling principal from <see cref="IHttpContextAccessor"/> and seeds this
/// request's acting user and roles via the paired <see cref="IAgentExecutionContextSetter"/>, so an
/// MCP tool observes the caller rather than a system identity.
/// </summary>
internal sealed class McpActingUserContextWrapper : DelegatingAIFunction
{
    /// <summary>
    /// Read on every call, not at construction, so each invocation sees the HTTP context of its own
    /// request.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IAgentExecutionContextSetter _executionContextSetter;

    private McpActingUserContextWrapper(
        AIFunction inner,
        IHttpContextAccessor httpContextAccessor,
        IAgentExecutionContextSetter executionContextSetter)
        : base(inner)
    {
        _httpContextAccessor = httpContextAccessor;
        _executionContextSetter = executionContextSetter;
    }

    /// <summary>
    /// Acting user and roles must be set before delegating; the inner tool reads them during its
    /// run. With no HTTP context the principal is null and the resolver decides what identity
    /// applies.
    /// </summary>
    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments,
        CancellationToken cancellationToken)
    {
        var principal = _httpContextAccessor.HttpContext?.User;
        _executionContextSetter.SetActingUser(ClaimsPrincipalIdentityResolver.ResolveActingUser(principal));
        _executionContextSetter.SetRoles(ClaimsPrincipalIdentityResolver.ResolveRoles(principal));

        // The inner function's result and exceptions pass through unchanged.
        return await InnerFunction.InvokeAsync(arguments, cancellationToken);
    }

    /// <summary>Wraps <paramref name="inner"/> with the acting-user context propagation.</summary>
    public static AIFunction Wrap(
        AIFunction inner,
        IHttpContextAccessor httpContextAccessor,
        IAgentExecutionContextSetter executionContextSetter)
        => new McpActingUserContextWrapper(inner, httpContextAccessor, executionContextSetter);
}
