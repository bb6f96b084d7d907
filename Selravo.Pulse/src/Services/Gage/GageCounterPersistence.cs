using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Storage.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Ties the persistence artefacts together: one snapshot store per scope, paired with the single shared
/// usage log. <see cref="FlushAsync"/> is the periodic mechanism; <see cref="RecoverAsync"/> runs on
/// startup, before the service accepts traffic.
///
/// Counters advance only inside short locks (see <see cref="GageCounterManager"/>), so a snapshot taken
/// at any instant is internally consistent.
/// </summary>
public sealed class GageCounterPersistence
{
    private readonly GageCounterManager _counters;
    private readonly IGageUsageLog _usageLog;
    private readonly IGageCounterSnapshotStore _clientCounters;
    private readonly IGageCounterSnapshotStore _userCounters;

    public GageCounterPersistence(
        GageCounterManager counters,
        IGageUsageLog usageLog,
        IGageCounterSnapshotStore clientCounters,
        IGageCounterSnapshotStore userCounters)
    {
        _counters = counters;
        _usageLog = usageLog;
        _clientCounters = clientCounters;
        _userCounters = userCounters;
    }

    /// <summary>The periodic flush checkpoint: refreshes both per-scope snapshots from live state.</summary>
    public async Task FlushAsync(DateTime now)
    {
        // The two scopes are snapshotted separately, so a charge landing between these calls can
        // appear in the user snapshot but not the client one.
        await _clientCounters.SaveAsync(_counters.Snapshot(UsageScope.Client, now));
        await _userCounters.SaveAsync(_counters.Snapshot(UsageScope.User, now));
    }

    /// <summary>
    /// Startup recovery: loads the last snapshot for each scope and combines it with the usage log's
    /// entries, rebuilding counter state before any request is accepted.
    /// </summary>
    public async Task RecoverAsync()
    {
        // The log is read once and shared; Recover filters by scope, so the same entries serve
        // both.
        var entries = await _usageLog.ReadAllAsync();

        var clientSnapshot = await _clientCounters.LoadAsync();
        // The client scope is restored before the user snapshot is loaded; if loading the user
        // snapshot throws, the client counters stay restored.
        _counters.Restore(UsageScope.Client, GageCounterRecovery.Recover(clientSnapshot, entries, UsageScope.Client));

        var userSnapshot = await _userCounters.LoadAsync();
        _counters.Restore(UsageScope.User, GageCounterRecovery.Recover(userSnapshot, entries, UsageScope.User));
    }
}
