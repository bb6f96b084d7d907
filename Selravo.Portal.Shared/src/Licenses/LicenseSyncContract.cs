namespace Selravo.Portal.Shared.Licenses;

/// <summary>
/// Report identifiers and labels for license synchronization.
/// </summary>
public static class LicenseSyncContract
{
    /// <summary>
    /// Report identifying when the license was synchronized.
    /// </summary>
    public const string Complete = "LicenseSyncComplete";
}
