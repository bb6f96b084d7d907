/*
 * Defines the SignalR hub for UI clients, typed to IUIHubClient. Connecting only runs the base
 * handling and keeps no per-connection state.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;
using Selravo.Storage;
using Selravo.Storage.Domain;
using QualityCode = Selravo.Storage.Domain.Quality;

namespace Selravo.Historian.App;

public sealed class UIHub : Hub<IUIHubClient>
{
    public override async Task OnConnectedAsync()
    {
        await base.OnConnectedAsync();
    }
}
