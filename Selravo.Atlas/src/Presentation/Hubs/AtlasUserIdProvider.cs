using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// SignalR <see cref="IUserIdProvider"/> that returns the currently-signed-in
/// user's stable id so per-user notification delivery can target a specific
/// account regardless of how many browser tabs / devices the user has open.
/// Returns null when auth is enabled and no authenticated user is attached
/// to the connection.
/// </summary>
internal sealed class AtlasUserIdProvider : IUserIdProvider
{
    private readonly IConfiguration _configuration;

    public AtlasUserIdProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Null leaves the connection without a user id, so user-targeted sends cannot reach it.
    /// </summary>
    public string? GetUserId(HubConnectionContext connection)
    {
        var authEnabled = _configuration.IsAuthEnabled();
        // With auth off, unauthenticated connections still fall through to the resolver instead of
        // returning null.
        if (authEnabled && connection.User?.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        return WriteAuthorResolver.ResolveIdentity(connection.User, authEnabled).Id;
    }
}
