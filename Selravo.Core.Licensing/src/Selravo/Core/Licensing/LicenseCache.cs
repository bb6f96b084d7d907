using System.Collections.Concurrent;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Core.Licensing;

/// <summary>
/// The component's view of all licenses it holds - the effective one plus every
/// still-held auxiliary. Keyed by license id; idempotent.
///
/// <para>
/// This lives in <c>Selravo.Core</c> rather than the server so that Pulse's
/// identity provider can reach it across the heredity boundary.
/// </para>
/// </summary>
public sealed class LicenseCache : ILicenseCache
{
    /// <summary>
    /// Each entry keeps the license with the token it came in and its issue time, so the merge and
    /// token export read the same snapshot per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, (LicenseDto License, string Jwt, long IssuedAtUnix)> _entries = new();
    /// <summary>
    /// Writers and readers share this lock so a snapshot never interleaves with an Apply; the
    /// concurrent dictionary alone would not keep those views consistent.
    /// </summary>
    private readonly object _gate = new();

    public event Action? LicenseChanged;

    public IReadOnlyList<LicenseDto> All
    {
        get
        {
            lock (_gate)
                return _entries.Values.Select(e => e.License).ToList();
        }
    }

    /// <summary>
    /// All and IssuedAtByLicenseId take the lock separately, so an Apply between them can leave the
    /// merge seeing different key sets.
    /// </summary>
    public LicenseDto? Effective => LicenseAggregator.Merge(All, IssuedAtByLicenseId);

    public IReadOnlyDictionary<string, string> AllJwts
    {
        get { lock (_gate) return _entries.ToDictionary(kv => kv.Key, kv => kv.Value.Jwt); }
    }

    public IReadOnlyDictionary<string, long> IssuedAtByLicenseId
    {
        get { lock (_gate) return _entries.ToDictionary(kv => kv.Key, kv => kv.Value.IssuedAtUnix); }
    }

    public void Apply(LicenseDto license, string jwt, long issuedAtUnix, ChangeType changeType)
    {
        if (string.IsNullOrEmpty(license.Id))
            throw new ArgumentException("License.Id required", nameof(license));

        // Created and Updated both overwrite by id, so replaying a notice is idempotent; removing an
        // unknown id does nothing.
        lock (_gate)
        {
            switch (changeType)
            {
                case ChangeType.Created:
                case ChangeType.Updated:
                    _entries[license.Id] = (license, jwt, issuedAtUnix);
                    break;
                case ChangeType.Deleted:
                    _entries.TryRemove(license.Id, out _);
                    break;
            }

            // Fires under the lock, even for a Deleted that found nothing; handlers that call back
            // into this cache re-enter the same lock on this thread.
            LicenseChanged?.Invoke();
        }
    }
}
