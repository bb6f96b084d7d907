using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;

namespace Selravo.Atlas.Infrastructure.Mcp;

/// <summary>
/// Per-request <see cref="AIFunction"/> decorator: before delegating, seeds this request's acting
/// user and roles from the HTTP caller through <see cref="IAgentExecutionContextSetter"/>, so an MCP
/// tool (and the commits it makes) sees the caller rather than a system identity.
/// </summary>
internal sealed class McpActingUserContextWrapper : DelegatingAIFunction
{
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

    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments,
        CancellationToken cancellationToken)
    {
        // Read on every call, so each invocation sees the HTTP context of its own request.
        var principal = _httpContextAccessor.HttpContext?.User;
        _executionContextSetter.SetActingUser(ClaimsPrincipalIdentityResolver.ResolveActingUser(principal));
        _executionContextSetter.SetRoles(ClaimsPrincipalIdentityResolver.ResolveRoles(principal));

        return await InnerFunction.InvokeAsync(arguments, cancellationToken);
    }

    public static AIFunction Wrap(
        AIFunction inner,
        IHttpContextAccessor httpContextAccessor,
        IAgentExecutionContextSetter executionContextSetter)
        => new McpActingUserContextWrapper(inner, httpContextAccessor, executionContextSetter);
}
