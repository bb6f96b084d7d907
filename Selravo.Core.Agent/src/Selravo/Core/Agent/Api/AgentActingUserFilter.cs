using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Endpoint filter that resolves the acting user and role membership from the
/// inbound claims principal and populates the per-request scoped
/// <see cref="IAgentExecutionContextSetter"/>, so downstream services read them
/// from the execution context rather than from the HTTP context.
/// </summary>
internal sealed class AgentActingUserFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        // GetService rather than GetRequiredService: hosts that register no setter still pass
        // requests through untouched.
        var setter = context.HttpContext.RequestServices
            .GetService<IAgentExecutionContextSetter>();

        if (setter is not null)
        {
            // This is set before next runs so the endpoint and services in the same request scope
            // see the caller's identity.
            setter.SetActingUser(ClaimsPrincipalIdentityResolver.ResolveActingUser(context.HttpContext.User));
            setter.SetRoles(ClaimsPrincipalIdentityResolver.ResolveRoles(context.HttpContext.User));
        }

        return await next(context);
    }
}
