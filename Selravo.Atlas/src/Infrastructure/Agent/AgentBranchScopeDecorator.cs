/*
 * Wraps each agent tool so that a call failing with BranchNotInScopeException, while the execution
 * context has no branch, gets one retry. The resolver looks up a branch for the chat session, the
 * setter stores it in the context, and the tool runs again. If the resolver finds no branch, the
 * original exception propagates unchanged. The context, setter and resolver are held by the
 * decorator, and every wrapped function reaches them through its owner reference.
 */
namespace Selravo.Atlas.Infrastructure.Agent;

using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;

/// <summary>
/// Retries a tool call after restoring the chat session's branch when the call failed
/// because no branch was in scope.
/// </summary>
internal sealed class AgentBranchScopeDecorator : IAgentToolDecorator
{
    private readonly IAgentExecutionContext _context;
    private readonly IAgentExecutionContextSetter _setter;
    private readonly AgentBranchResolver _resolver;

    public AgentBranchScopeDecorator(
        IAgentExecutionContext context,
        IAgentExecutionContextSetter setter,
        AgentBranchResolver resolver)
    {
        _context = context;
        _setter = setter;
        _resolver = resolver;
    }

    /// <summary>
    /// Each call returns a new wrapper around the given tool, sharing this decorator's context,
    /// setter and resolver.
    /// </summary>
    public AIFunction Decorate(AIFunction tool) => new BranchScopedFunction(tool, this);

    private sealed class BranchScopedFunction : DelegatingAIFunction
    {
        private readonly AgentBranchScopeDecorator _owner;

        public BranchScopedFunction(AIFunction inner, AgentBranchScopeDecorator owner) : base(inner)
        {
            _owner = owner;
        }

        protected override async ValueTask<object?> InvokeCoreAsync(
            AIFunctionArguments arguments, CancellationToken cancellationToken)
        {
            try
            {
                return await base.InvokeCoreAsync(arguments, cancellationToken);
            }
            catch (BranchNotInScopeException) when (string.IsNullOrWhiteSpace(_owner._context.Branch))
            {
                // Only recover a genuinely empty scope.
                var resolution = await _owner._resolver.ResolveAsync(
                    _owner._context.SessionId, cancellationToken);
                // A null branch means there is nothing to restore, so rethrowing passes the
                // original exception, with its instructions for the agent, back to the caller.
                if (resolution.Branch is null)
                {
                    throw;
                }

                _owner._setter.SetBranch(resolution.Branch);
            }
            // This line is reached only after the catch has set a branch. This second call is
            // outside the try, so a repeated BranchNotInScopeException propagates and the tool is
            // retried at most once.
            return await base.InvokeCoreAsync(arguments, cancellationToken);
        }
    }
}
