using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// The message pushed to clients when a commit changed the model on a branch.
/// </summary>
public sealed record ModelChangedDto(
    string Branch,
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> Libraries,
    IReadOnlyList<string> DeletedDomains,
    IReadOnlyList<string> DeletedLibraries,
    bool AdvancedTarget,
    string Origin);

/// <summary>
/// A branch renamed — its name before and after.
/// </summary>
public readonly record struct BranchRenamedDto(string Branch, string NewName, string Origin);

/// <summary>
/// A branch deleted.
/// </summary>
public readonly record struct BranchDeletedDto(string Branch, string Origin);

internal sealed class RepositoryChangePushNotifier : IRepositoryChangeNotifier
{
    public const string ModelChangedMethod = "ReceiveModelChanged";
    public const string BranchRenamedMethod = "ReceiveBranchRenamed";
    public const string BranchDeletedMethod = "ReceiveBranchDeleted";

    private readonly IHubContext<AtlasAppHub> _hub;
    private readonly ILogger<RepositoryChangePushNotifier> _logger;
    private readonly IAgentExecutionContext _agentContext;

    public RepositoryChangePushNotifier(
        IHubContext<AtlasAppHub> hub,
        ILogger<RepositoryChangePushNotifier> logger,
        IAgentExecutionContext agentContext = null)
    {
        _hub = hub;
        _logger = logger;
        _agentContext = agentContext;
    }

    /// <summary>
    /// Fire-and-forget: the send is handed to the thread pool so a slow or
    /// closed client connection never stalls or fails the caller, and a
    /// failure is logged there.
    /// </summary>
    public void ContentChanged(RepositoryContentChange change)
    {
        // The origin is captured here, synchronously, on the calling thread —
        // the fire-and-forget send below runs after the caller has moved on.
        var dto = new ModelChangedDto(
            change.Branch,
            change.Domains,
            change.Libraries,
            change.DeletedDomains,
            change.DeletedLibraries,
            change.AdvancedTarget,
            CurrentOrigin());
        // A change with VisibleTo set goes only to that user's connections; null broadcasts to
        // every client.
        Send(ModelChangedMethod, dto, change.VisibleTo, change.Branch);
    }

    /// <summary>
    /// Fire-and-forget like <see cref="ContentChanged"/>, and attributed like it —
    /// the origin is read synchronously.
    /// </summary>
    public void BranchRenamed(string oldName, string newName)
        => Send(BranchRenamedMethod, new BranchRenamedDto(oldName, newName, CurrentOrigin()), null, oldName);

    /// <summary>
    /// Fire-and-forget, attributed like <see cref="ContentChanged"/>.
    /// </summary>
    public void BranchDeleted(string branch)
        => Send(BranchDeletedMethod, new BranchDeletedDto(branch, CurrentOrigin()), null, branch);

    /// <returns>
    /// Null for any agent's commit; otherwise the current repository change origin.
    /// </returns>
    private string CurrentOrigin()
    {
        // Any commit made under an agent context carries no origin, so clients cannot attribute it
        // to a user session.
        if (_agentContext?.AgentName != null)
        {
            return null;
        }

        return RepositoryChangeOrigin.Current;
    }

    private void Send(string method, object payload, string visibleTo, string branch)
    {
        // The returned task is discarded on purpose; exceptions are caught inside so none go
        // unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                // Proxy selection happens inside the try so a failure resolving clients is logged
                // like a send failure.
                IClientProxy proxy = visibleTo is null
                    ? _hub.Clients.All
                    : _hub.Clients.User(visibleTo);

                await proxy.SendAsync(method, payload);
            }
            catch (Exception ex)
            {
                // Logged at Debug only, since a client that dropped mid-push is expected and must
                // not surface to the caller.
                _logger.LogDebug(ex,
                    "Pushing the {Method} change for branch {Branch} to clients failed: {Error}",
                    method, branch, ex.Message);
            }
        });
    }
}
