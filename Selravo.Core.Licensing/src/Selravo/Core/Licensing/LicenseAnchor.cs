using MessagePack;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Licensing;

/// <summary>
/// Anchored evaluation: a fixed trial reference that does <i>not</i> restart when the trial
/// state file is wiped or re-seeded.
/// <para>
/// The anchor is a provisioning <i>instant</i> — when the instance was first set up —
/// kept in its own file, separate from the trial state file, so deleting or re-seeding
/// that file cannot restart the clock. Grace is measured from the anchor rather than from
/// whenever the state file was last created.
/// </para>
/// <para>
/// This is split from the trial bookkeeping so a host can resolve the anchor <i>before</i>
/// it builds that bookkeeping: the bookkeeping snapshots the grace instant at construction,
/// so the anchor has to be real by then or a very short trial would have already elapsed
/// against the stale value.
/// </para>
/// </summary>
public sealed class LicenseAnchor
{
    /// <summary>Dates at or before this are implausible and treated as unset.</summary>
    private static readonly DateTime PlausibleFloorUtc = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Private so instances come only from Resolve, which guarantees a real anchor, or from At,
    /// which takes the caller's instant as given.
    /// </summary>
    private LicenseAnchor(DateTime anchorUtc, IReadOnlyList<InstanceLifecycleEvent> events)
    {
        AnchorUtc = anchorUtc;
        PendingLifecycleEvents = events;
    }

    /// <summary>Dates closer together than this are treated as the same instant.</summary>
    private static readonly TimeSpan DriftTolerance = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Reading and writing must share these options; a file written without LZ4 block-array
    /// compression would not deserialize and would be treated as corrupt.
    /// </summary>
    private static readonly MessagePackSerializerOptions Opts =
        MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);

    /// <summary>
    /// The resolved anchor instant — always a real moment, never unset.
    /// </summary>
    public DateTime AnchorUtc { get; }

    /// <summary>
    /// Lifecycle events to record once a state file exists to hold them: an identity drift,
    /// or an unreadable, future or implausible anchor.
    /// </summary>
    public IReadOnlyList<InstanceLifecycleEvent> PendingLifecycleEvents { get; }

    /// <summary>
    /// Resolves the anchor for a freshly constructed monitor.
    ///
    /// The anchor must never be recomputed from a moment that merely "looks right" to a freshly
    /// constructed monitor (last-write time, the difference between "now" and whatever the state
    /// file currently holds): such a moment can be manufactured by deleting a file and rebooting.
    ///
    /// So the anchor comes from <i>this install's own identity instant</i> and from the anchor
    /// file, whichever is earlier. The file can only hold the anchor back, never move it later.
    ///
    /// Resolution, in full:
    /// <list type="number">
    ///   <item>Identity instant and cache both present → the earlier wins; if they disagree by
    ///         more than a second, an <c>AnchorDrift</c> record is queued so the drift is
    ///         surfaced rather than silently absorbed.</item>
    ///   <item>Only one of them present → that one is used.</item>
    ///   <item>Neither present → bootstrap from "now", and deliberately record nothing.
    ///         A fresh install logging "anchor drift" because the instant has not been committed
    ///         <i>yet</i> would be noise that trains operators to ignore the signal.</item>
    /// </list>
    /// An unreadable anchor file, an anchor in the future (clamped to "now") and an anchor
    /// before 2020 (left unchanged) are recorded as well; a missing anchor file is created.
    ///
    /// What this does <i>not</i> do: tell a machine that is genuinely old apart from one whose
    /// clock stepped backwards on the same day; neither has reliable evidence of when it was
    /// set up. The mitigation is recording, not magic.
    /// </summary>
    /// <param name="logger">Where the decision is logged.</param>
    /// <param name="component">The component name, for the log line and the anchor file name.</param>
    /// <param name="dataPath">The resolved data path — the same directory as the trial state file, where the anchor file is kept.</param>
    /// <param name="identityAnchorUtc">
    /// The instant derived from this install's own identity (provisioning, OS, or earliest
    /// enrolment evidence), or <see langword="null"/> when none is available yet.
    /// </param>
    /// <param name="nowUtc">The current time, for the bootstrap case.</param>
    /// <param name="serial">This install's serial number, quoted back on any anomaly record so an operator can see <i>which</i> instance the signal is about.</param>
    /// <returns>The anchor, plus any lifecycle records the decision generated.</returns>
    public static LicenseAnchor Resolve(
        ILogger logger, string component, string dataPath,
        DateTime? identityAnchorUtc, DateTime nowUtc, string? serial = null)
    {
        List<InstanceLifecycleEvent> events = [];

        string stateFile = $"{component.ToLowerInvariant()}.state";
        string anchorFileName = $"{component.ToLowerInvariant()}.anchor";
        string anchorFile = Path.Combine(dataPath, anchorFileName);

        var (cached, cacheState) = ReadAnchorFile(anchorFile, logger, component);

        // The earlier of the identity instant and the cached anchor wins, so neither a wiped
        // nor a rewritten file can move the anchor later.
        DateTime? resolved = null;
        // A default DateTime counts as no identity instant, so it can neither win the earlier-wins
        // comparison nor drive a drift record.
        if (identityAnchorUtc is { } identity && identity != default)
        {
            resolved = identity;
        }

        // Earlier wins: identity 2024-03-01 and cache 2024-02-10 resolve to 2024-02-10, so
        // rewriting the file later cannot extend the trial.
        if (cached is not null && (resolved is null || cached.Value < resolved))
        {
            resolved = cached;
        }

        if (resolved is null)
        {
            logger.LogInformation(
                "{Component} license anchor: no identity instant available yet, anchoring at {Anchor:u}",
                component, nowUtc);
            // Bootstrap case: with nothing to compare against, no drift record is queued, so a
            // fresh install stays silent.
            resolved = nowUtc;
        }
        else if (identityAnchorUtc is { } fromIdentity && fromIdentity != default
              && cached is { } diverged && (fromIdentity - diverged).Duration() > DriftTolerance)
        {
            // The cache and the identity instant disagree. Dates closer
            // together than a second are treated as agreeing.
            logger.LogWarning(
                "{Component} license anchor drift: {StateFile} anchors at {StateDate:u}, {AnchorFile} says {AnchorDate:u}; using {Resolved:u}",
                component, stateFile, fromIdentity, anchorFileName, diverged, resolved);
            // Drift is queued even when the cache is the earlier value and wins; 0.4 s apart is
            // absorbed, 1.5 s apart is recorded.
            events.Add(IntegrityEvent(component, serial, "AnchorDrift", new Dictionary<string, string>
            {
                ["State"] = fromIdentity.ToString("O"),
                ["Anchor"] = diverged.ToString("O"),
                ["Resolved"] = resolved.Value.ToString("O"),
            }));
        }

        // A corrupt file yields no cached value, so resolution has already fallen back to the
        // identity instant or to now.
        if (cacheState == AnchorFileState.Corrupt)
        {
            events.Add(IntegrityEvent(component, serial, "AnchorUnreadable", new Dictionary<string, string>
            {
                ["File"] = anchorFile,
                ["Resolved"] = resolved.Value.ToString("O"),
            }));
        }

        // A future anchor — from a mis-set clock, a bad restore, or a tampered file — would
        // make the grace window (and the time-remaining display) go negative. Clamp it so
        // grace can never read as ended by clock skew.
        if (resolved.Value > nowUtc)
        {
            logger.LogWarning(
                "{Component} license anchor {Anchor:u} is in the future; clamping to {Now:u}",
                component, resolved.Value, nowUtc);
            events.Add(IntegrityEvent(component, serial, "AnchorInFuture", new Dictionary<string, string>
            {
                ["Anchor"] = resolved.Value.ToString("O"),
                ["ClampedTo"] = nowUtc.ToString("O"),
            }));
            // Clamped only after the events are queued, so the record keeps the original future
            // value alongside the clamp target.
            resolved = nowUtc;
        }
        else if (resolved.Value < PlausibleFloorUtc)
        {
            // Nothing provisions before 2020. A date set in 1970 would turn grace into
            // "already over"; leave it and let grace fail safe instead.
            logger.LogWarning(
                "{Component} license anchor {Anchor:u} predates {Floor:u} and is not a plausible install date; leaving it unchanged (grace is treated as elapsed)",
                component, resolved.Value, PlausibleFloorUtc);
            // Unlike the future case, the value is not changed; only the record and the warning
            // mark it.
            events.Add(IntegrityEvent(component, serial, "AnchorImplausible", new Dictionary<string, string>
            {
                ["Anchor"] = resolved.Value.ToString("O"),
                ["Floor"] = PlausibleFloorUtc.ToString("O"),
            }));
        }

        // Only a missing file is seeded. A corrupt file is left untouched as evidence, and a
        // present one is never rewritten.
        if (cacheState == AnchorFileState.Missing)
        {
            // The future clamp has already been applied here, so a clock running ahead is never
            // written into a new anchor file.
            TryWriteAnchor(anchorFile, resolved.Value, logger, component);
        }

        // The plain log line appears only when nothing anomalous was queued; each anomaly path has
        // already logged its own warning.
        if (events.Count == 0)
        {
            logger.LogInformation("{Component} license anchor {Anchor:u}", component, resolved.Value);
        }

        return new LicenseAnchor(resolved.Value, events);
    }

    /// <summary>
    /// An anchor equal to the given instant, with nothing to record — the value-shaped
    /// overload, for a host whose anchor source is not this install's own identity: a
    /// nested child storing under its parent's license identity, whose anchor is the
    /// parent's, having no provisioning "now" of its own to derive one from.
    /// </summary>
    public static LicenseAnchor At(DateTime anchorUtc) => new(anchorUtc, []);

    private enum AnchorFileState { Missing, Present, Corrupt }

    /// <summary>
    /// Absent, and unreadable read differently on purpose.
    /// <para>
    /// <i>Absent</i> is recoverable: a wiped file is reseeded from the resolved anchor.
    /// </para>
    /// <para>
    /// <i>Unreadable</i> is not — the file exists and something is wrong with it, and the
    /// right response is to fall back to identity but <i>leave the file alone</i>, so the
    /// condition stays visible to whoever looks next. Rewriting it here would destroy the
    /// one piece of evidence that the attempted bypass wrote garbage rather than absence.
    /// </para>
    /// </summary>
    private static (DateTime? anchor, AnchorFileState state) ReadAnchorFile(
        string file, ILogger logger, string component)
    {
        if (!File.Exists(file))
        {
            logger.LogInformation("{Component} license anchor file absent; seeding it from this install's identity", component);
            // Missing is kept distinct from Corrupt because only Missing lets Resolve create the
            // file.
            return (null, AnchorFileState.Missing);
        }

        try
        {
            using FileStream fs = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            LicenseAnchorEnt ent = MessagePackSerializer.Deserialize<LicenseAnchorEnt>(fs, Opts);
            // A stored default instant reads as absent but the state is still Present, so the file
            // is neither reseeded nor flagged as corrupt.
            return (ent.AnchorUtc == default ? null : ent.AnchorUtc, AnchorFileState.Present);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                "{Component} license anchor file {File} exists but could not be read ({Error}); falling back to the identity instant and NOT rewriting it",
                component, file, ex.Message);
            // Any read or deserialize failure lands here, including locked or truncated files, and
            // all are reported the same way.
            return (null, AnchorFileState.Corrupt);
        }
    }

    /// <summary>
    /// Writes the anchor — but <i>only</i> to create it, never to move it.
    /// <para>
    /// <c>FileMode.CreateNew</c> is the "can only be changed by deleting it" property of
    /// the anchor: it fails if the file exists, so a running instance cannot have its anchor
    /// rewritten in place. There is deliberately no overwrite path.
    /// </para>
    /// </summary>
    private static void TryWriteAnchor(string file, DateTime anchorUtc, ILogger logger, string component)
    {
        try
        {
            // The data directory may not exist yet on a first run; creating it is a no-op when it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);

            using FileStream fs = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            MessagePackSerializer.Serialize(fs, new LicenseAnchorEnt { AnchorUtc = anchorUtc }, Opts);
            fs.Flush();
        }
        catch (Exception ex)
        {
            // Failure is logged and swallowed: the in-memory anchor still stands, and a later
            // start retries because the file is still missing.
            logger.LogWarning("{Component} could not write license anchor {File}: {Error}", component, file, ex.Message);
        }
    }

    /// <summary>
    /// An anchor anomaly as a lifecycle record, in phase <c>Mismatch</c>: nothing was attempted,
    /// a disagreement was observed.
    /// </summary>
    private static InstanceLifecycleEvent IntegrityEvent(
        string component, string? serial, string reason, Dictionary<string, string> properties)
    {
        // These keys are set after the caller's entries, so a caller key named SN or Reason is
        // overwritten.
        properties["SN"] = serial ?? "";
        properties["Reason"] = reason;
        return new InstanceLifecycleEvent(
            Component: component,
            Serial: serial ?? "",
            Version: System.Reflection.Assembly.GetExecutingAssembly()
                         .GetName().Version?.ToString(3) ?? "",
            EventName: "Mismatch",
            Properties: properties);
    }
}
