using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.Infrastructure.Compilation;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>Payload the SignalR hub pushes whenever a project's committed world flips.</summary>
public readonly record struct WorldStateChangedDto(string Branch, string Domain, bool Compiled);

/// <summary>Turns <see cref="IWorldCacheEvents"/> into SignalR pushes to all clients.</summary>
internal sealed class WorldStatePushReactor
{
    public const string MethodName="ReceiveWorldStateChanged";

    private readonly IHubContext<AtlasAppHub> _hub;
    private readonly ILogger<WorldStatePushReactor> _logger;

    public WorldStatePushReactor(IWorldCacheEvents events,IHubContext<AtlasAppHub> hub,ILogger<WorldStatePushReactor> logger)
    {
        ArgumentNullException.ThrowIfNull(events);
        _hub=hub;_logger=logger;
        // Handlers are attached for the reactor's lifetime and are never detached.
        events.WorldStored+=e=>Push(e.Cached.Branch,e.Cached.Domain,true);
        events.WorldInvalidated+=e=>Push(e.Branch,e.Domain,false);
    }

    private void Push(string branch,string domain,bool compiled)
    {
        // Observers must never backpressure the committer thread: fire-and-forget, errors logged.
        var change=new WorldStateChangedDto(branch,domain,compiled);
        // SendAsync runs on the thread pool so the raising thread returns at once; pushes from
        // rapid changes may reach clients out of order.
        _=Task.Run(async()=>
        {
            // Failures are only logged at Debug level and are not retried.
            try{await _hub.Clients.All.SendAsync(MethodName,change);}
            catch(Exception ex){_logger.LogDebug(ex,"Pushing the {Branch}/{Domain} compiled-state change to clients failed: {Error}",branch,domain,ex.Message);}
        });
    }
}
