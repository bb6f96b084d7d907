/*
 * Shared string names for a SignalR hub: its route, the subscribe and unsubscribe method names,
 * and the catalog-changed notification.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent;

namespace Selravo.Core.Agent.Providers;

public static class GageCatalogHubContract
{
    public const string HubPath = "/api/subscribe";
    public const string Subscribe = "SubscribeGageCatalog";
    public const string Unsubscribe = "UnsubscribeGageCatalog";
    public const string Changed = "GageCatalogChanged";
}
