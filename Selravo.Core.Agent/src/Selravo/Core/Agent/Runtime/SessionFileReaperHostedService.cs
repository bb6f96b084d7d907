using SelravoCoreAgentAbstractions = Selravo.Core.Agent.Abstractions;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Reaps orphan per-session content directories once at host startup (vscode#1 §8.4). A directory is
/// orphaned when its id is never stamped on any <see cref="SelravoCoreAgentAbstractions.ChatSession"/>
/// - e.g. a crash between directory creation and the first stamp - and older than the
/// reaper's age floor, so two hosts sharing one data directory cannot reap a directory the other just
/// created. Reaping calls back into the session store so each live session's
/// <see cref="SelravoCoreAgentAbstractions.ChatSession.ContentDirectoryId"/> is held off the garbage list. Best-effort: a failure is
/// logged and swallowed.
/// </summary>
public sealed class SessionFileReaperHostedService : IHostedService
{
    private SelravoCoreAgentAbstractions.ISessionFileStore _fileStore;

    private SelravoCoreAgentAbstractions.ISessionStore _sessionStore;

    private ILogger<SessionFileReaperHostedService> _logger;

    public SessionFileReaperHostedService(SelravoCoreAgentAbstractions.ISessionFileStore fileStore,
        SelravoCoreAgentAbstractions.ISessionStore sessionStore,
        ILogger<SessionFileReaperHostedService> logger)
    {
        this._fileStore = fileStore;
        this._sessionStore = sessionStore;
        this._logger = logger;
    }

    /// <summary>
    /// Runs once at startup; the host awaits this before it starts other services, so a slow reap
    /// delays startup but never blocks shutdown.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await this._fileStore.ReapOrphanedDirectoriesAsync(this._sessionStore, cancellationToken);
        }
        catch (Exception exc)
        {
            this._logger.LogWarning(exc, "Session file reaper failed at startup");
        }
    }

    /// <summary>
    /// Nothing to stop: the reap is a one-shot inside StartAsync with no background loop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
