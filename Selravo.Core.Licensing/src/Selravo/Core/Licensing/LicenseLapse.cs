namespace Selravo.Core.Licensing;

/// <summary>
/// Recognises an install that has no effective licence and is no longer covered: one that once
/// held a licence, or one that never did and whose default grace has ended.
/// </summary>
public static class LicenseLapse
{
    /// <summary>
    /// The whole lapse decision, stated once: no licence currently effective, and either a cache
    /// that has ever held a licence or a default tier whose grace has ended.
    /// </summary>
    public static bool IsLapsed(ILicenseCache? cache, LicenseDefaults? defaults, DateTime nowUtc) =>
        cache is not null
        && cache.Effective is null
        && (cache.All.Count > 0
            || defaults is { } d && !d.IsInGrace(nowUtc));
}
