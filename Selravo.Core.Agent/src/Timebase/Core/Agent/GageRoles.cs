namespace Selravo.Core.Agent;

/// <summary>Role names the agent host checks against the caller's claims.</summary>
public static class GageRoles
{
    /// <summary>The administrator role.</summary>
    public const string Administrator = "pulse:administrator";
}
