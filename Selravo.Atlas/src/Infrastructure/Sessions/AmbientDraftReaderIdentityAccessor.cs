using Microsoft.AspNetCore.Http;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// HTTP/agent-ambient identity, witnessed rather than asserted by the caller.
/// </summary>
/// <remarks>
/// <para>
/// A named agent in the current execution context wins; otherwise the identity falls through
/// to the current HTTP request, resolved by <see cref="WriteAuthorResolver"/>. Reusing that
/// resolver rather than re-deriving it here keeps writer and reader in agreement about which
/// identity a given request is.
/// </para>
/// </remarks>
public sealed class AmbientDraftReaderIdentityAccessor : IDraftReaderIdentityAccessor
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IAgentExecutionContext? _agentContext;

    public AmbientDraftReaderIdentityAccessor(
        IHttpContextAccessor httpContextAccessor,
        IAgentExecutionContext? agentContext = null)
    {
        _httpContextAccessor = httpContextAccessor;
        _agentContext = agentContext;
    }

    /// <inheritdoc />
    public CommitIdentity? Current
    {
        get
        {
            // Read per call rather than stored once at construction: the underlying request
            // and agent contexts are narrower-lived than this object, so capturing anything
            // here would pin one request's (or workflow run's) identity permanently.
            if (_agentContext?.AgentName is not null)
            {
                return CommitIdentity.FromExecutionContext(_agentContext);
            }

            var httpContext = _httpContextAccessor.HttpContext;
            // Outside any request and without a named agent there is no identity, and callers
            // receive null rather than a default.
            return httpContext is null
                ? null
                : WriteAuthorResolver.ResolveWriteAuthor(httpContext);
        }
    }
}
