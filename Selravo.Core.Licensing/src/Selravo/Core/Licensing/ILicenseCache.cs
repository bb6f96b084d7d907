using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Core.Licensing;

/// <summary>
/// The component's view of all licenses it holds - the effective one plus every still-held
/// auxiliary. See <see cref="LicenseCache"/>.
/// </summary>
public interface ILicenseCache
{
    /// <summary>Raised after every <see cref="Apply"/>.</summary>
    event Action? LicenseChanged;

    /// <summary>Every held license.</summary>
    IReadOnlyList<LicenseDto> All { get; }

    /// <summary>The held licenses merged into the one in force, or null when none is.</summary>
    LicenseDto? Effective { get; }

    /// <summary>The token each license came in, by license id.</summary>
    IReadOnlyDictionary<string, string> AllJwts { get; }

    /// <summary>The issue time (Unix seconds) of each license, by license id.</summary>
    IReadOnlyDictionary<string, long> IssuedAtByLicenseId { get; }

    /// <summary>Adds, replaces or removes one license.</summary>
    void Apply(LicenseDto license, string jwt, long issuedAtUnix, ChangeType changeType);
}
