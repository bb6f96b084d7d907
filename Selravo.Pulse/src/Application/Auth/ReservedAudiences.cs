namespace Selravo.Pulse.Application.Auth;

/// <summary>
/// Guard for audiences a client token must never carry: no minted token may
/// carry the shared human-facing <c>urn:selravo:portal</c> audience.
/// </summary>
internal static class ReservedAudiences
{
    /// <summary>
    /// True when the audience value is the shared portal audience
    /// (case-insensitive, whitespace-trimmed).
    /// </summary>
    public static bool IsReserved(string? audience) =>
        audience is not null
        && string.Equals(audience.Trim(), "urn:selravo:portal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// First reserved entry in a sequence, or <c>null</c> when none.
    /// </summary>
    public static string? FirstReserved(IEnumerable<string>? audiences) =>
        audiences?.FirstOrDefault(IsReserved);
}
