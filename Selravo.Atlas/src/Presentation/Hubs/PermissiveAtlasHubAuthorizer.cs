using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Default <see cref="IAtlasHubAuthorizer"/>: authorizes every connection.
/// </summary>
internal sealed class PermissiveAtlasHubAuthorizer : IAtlasHubAuthorizer
{
    /// <summary>
    /// Returns true for any context without looking at it, and never reads the cancellation token.
    /// </summary>
    public Task<bool> AuthorizeConnectionAsync(HubCallerContext context, CancellationToken ct) => Task.FromResult(true);
}
