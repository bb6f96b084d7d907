namespace Selravo.Core.Licensing;

/// <summary>Why a license bundle could not be read. See <see cref="LicenseBundleReadResult"/>.</summary>
public enum LicenseBundleFailure
{
    /// <summary>The bundle was read.</summary>
    None,

    /// <summary>There is no bundle: the file is absent or empty.</summary>
    BundleMissing,

    /// <summary>The bundle is there but could not be decoded, or exceeds <see cref="LicenseBundleLimits"/>.</summary>
    BundleMalformed,
}
