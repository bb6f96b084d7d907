using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Per-connection authorization gate for the <c>/atlas</c> SignalR hub.
/// </summary>
public interface IAtlasHubAuthorizer
{
    /// <summary>
    /// Authorize the connection. Returns <c>true</c> when the connection is
    /// authorized, otherwise <c>false</c> so the hub can abort.
    /// </summary>
    Task<bool> AuthorizeConnectionAsync(HubCallerContext context, CancellationToken ct);
}
