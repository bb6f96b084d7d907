using Microsoft.AspNetCore.Authorization;

namespace Selravo.Explorer.Auth;

/// <summary>
/// Role constants for the Pulse module.
/// </summary>
public static class ExplorerRoles
{
    /// <summary>Administrator role granting full access to all Pulse API endpoints.</summary>
    public const string Administrator = "pulse:administrator";
}
