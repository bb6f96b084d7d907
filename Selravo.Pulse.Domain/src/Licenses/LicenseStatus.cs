namespace Selravo.Pulse.Domain.Licenses;

/// <summary>
/// Stored <see cref="License.Status"/> values.
/// </summary>
public static class LicenseStatus
{
    /// <summary>A cancelled (inactive) licence; it renders as inactive whatever its dates say.</summary>
    public const int Cancelled = 2;
}
