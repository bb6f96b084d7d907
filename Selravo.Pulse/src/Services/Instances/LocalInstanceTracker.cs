using Microsoft.Extensions.Logging;
using Selravo.Pulse.Domain.Instances;
using Selravo.Portal.Shared.Messages;

namespace Selravo.Pulse.Services.Instances;

/// <summary>
/// A write the local instance repository accepted, with what it says about the row.
/// </summary>
/// <param name="Instance">The instance row as stored after the write.</param>
/// <param name="Created">True when the row did not exist locally before this write.</param>
/// <param name="LabelChanged">True when a new label displaced a different one the row already carried.</param>
public readonly record struct LocalInstanceWrite(Instance Instance, bool Created, bool LabelChanged = false);

/// <summary>
/// Records the <em>local</em> instance repository from inbound license traffic, so
/// instance tracking works without a Portal connection.
/// </summary>
/// <remarks>
/// <para>
/// There are two write paths:
/// </para>
/// <list type="bullet">
/// <item>License Instance messages. Every instance that calls home reports itself; Pulse
/// upserts the reporting row.</item>
/// <item>Self-seed, at startup. Pulse seeds its own row from its own serial.</item>
/// </list>
/// </remarks>
public static class LocalInstanceRecorder
{
    /// <summary>The status the local enumerations use for an active instance.</summary>
    public const int ActiveStatus = 1;

    /// <summary>
    /// Upserts the reporting instance from a License Instance message.
    /// </summary>
    /// <param name="pulse">The abstraction root with the local repository.</param>
    /// <param name="payload">The parsed message.</param>
    /// <param name="logger">Where insertions and updates are logged.</param>
    /// <returns>The write that was accepted, or null when the message carries no usable serial.</returns>
    public static Task<LocalInstanceWrite?> RecordFromMessageAsync(
        IPulse pulse, MessagePayloadDto payload, ILogger logger)
    {
        // Only this exact message name, compared case-sensitively, produces a write; every other
        // message returns null without touching the repository.
        if (!string.Equals(payload.Message, "License Instance", StringComparison.Ordinal))
        {
            return Task.FromResult<LocalInstanceWrite?>(null);
        }

        // The serial is trimmed before matching, so " ABC " and "ABC" land on the same row; a
        // missing or all-blank serial gives null.
        var instance = payload.Instance?.Trim();
        if (string.IsNullOrEmpty(instance))
        {
            return Task.FromResult<LocalInstanceWrite?>(null);
        }

        return UpsertAsync(
            pulse,
            instance,
            InstanceTypes.Parse(payload.Component),
            label: ReportedName(payload),
            createdAt: () => ReportedInstallDate(payload, DateTime.UtcNow),
            logger,
            trigger: "License Instance heartbeat",
            refreshExisting: true);
    }

    /// <summary>
    /// Seeds this Pulse's own instance row, at startup.
    /// </summary>
    /// <param name="pulse">The abstraction root with the local repository.</param>
    /// <param name="logger">Where insertions and updates are logged.</param>
    /// <returns>The write that was accepted, or null when there is no serial to seed for.</returns>
    public static Task<LocalInstanceWrite?> SeedSelfAsync(IPulse pulse, ILogger logger)
    {
        var serial = pulse.Serial?.Trim();
        if (string.IsNullOrEmpty(serial))
        {
            logger.LogWarning("Pulse holds no serial of its own, so no local instance row was seeded for it");
            return Task.FromResult<LocalInstanceWrite?>(null);
        }

        return UpsertAsync(
            pulse,
            serial,
            41,
            label: pulse.Name,
            createdAt: () => pulse.Created,
            logger,
            trigger: "startup self-seed",
            refreshExisting: false);
    }

    /// <summary>
    /// Inserts the instance when it is not known locally, or moves a label that is known
    /// but differs.
    /// </summary>
    /// <remarks>
    /// The row is keyed by the serial (<see cref="LocalInstanceId.For"/>), so presence is
    /// decided by a lookup on that key.
    /// </remarks>
    /// <param name="pulse">The abstraction root with the local repository.</param>
    /// <param name="instanceId">The serial — the number of the instance on the outside.</param>
    /// <param name="instanceType">The type to store upon insertion.</param>
    /// <param name="label">
    /// The display name the traffic reported, or null when none was. A missing label neither
    /// blanks nor relabels anything.
    /// </param>
    /// <param name="createdAt">The creation time to store upon insertion.</param>
    /// <param name="logger">Where insertions and updates are logged.</param>
    /// <param name="trigger">What produced the observation, for the log line.</param>
    /// <param name="refreshExisting">
    /// Whether an unchanged, locally owned row is re-stamped with the reported type and time.
    /// </param>
    private static async Task<LocalInstanceWrite?> UpsertAsync(
        IPulse pulse, string instanceId, int instanceType, string? label, Func<DateTime> createdAt,
        ILogger logger, string trigger, bool refreshExisting)
    {
        // The whole set is loaded and scanned in memory, and the first row whose InstanceId
        // matches exactly (case-sensitive, untrimmed) wins.
        var instances = await pulse.Instances.GetAllAsync().ConfigureAwait(false);
        var existing = instances.FirstOrDefault(i => i.InstanceId == instanceId);
        var now = DateTime.UtcNow;

        // A row whose Id is not a locally minted key came from the Portal; only its label may be
        // overwritten here, so the type, status, organisation and creation time the Portal set
        // survive every heartbeat.
        if (existing is not null && !LocalInstanceId.IsLocal(existing.Id))
        {
            // A row the Portal already knows: only a changed label is written onto it, and
            // the identifier and every other attribute are left alone.
            if (label is null || string.Equals(label, existing.Label, StringComparison.Ordinal))
            {
                // Nothing to write: the label is absent or already matches, so null tells the
                // caller no write was accepted.
                return null;
            }

            var renamed = new Instance
            {
                Id = existing.Id,
                InstanceId = existing.InstanceId,
                OrganizationId = existing.OrganizationId,
                Label = label,
                InstanceType = existing.InstanceType,
                Status = existing.Status,
                CreatedAt = existing.CreatedAt,
                UpdatedAt = now
            };

            await pulse.Instances.UpdateAsync(renamed).ConfigureAwait(false);
            logger.LogInformation(
                "Renamed instance {InstanceId} to {Label} from {Trigger}; the row stays Portal's in every other respect",
                instanceId, label, trigger);
            return new LocalInstanceWrite(renamed, Created: false, LabelChanged: true);
        }

        if (existing is not null)
        {
            // A serial this Pulse already holds a locally owned row for. With no label
            // reported the label is left alone; without a change and without a refresh
            // request nothing is written.
            var changed = label is not null && !string.Equals(label, existing.Label, StringComparison.Ordinal);
            // Self-seed passes refreshExisting false, so a restart with an unchanged name writes
            // nothing; heartbeats pass true and re-stamp the type and UpdatedAt on every report.
            if (!refreshExisting && !changed)
            {
                return null;
            }

            var updated = new Instance
            {
                Id = existing.Id,
                InstanceId = existing.InstanceId,
                OrganizationId = existing.OrganizationId,
                Label = label ?? existing.Label,
                InstanceType = instanceType,
                Status = existing.Status,
                CreatedAt = existing.CreatedAt,
                UpdatedAt = now
            };

            await pulse.Instances.UpdateAsync(updated).ConfigureAwait(false);
            if (changed)
            {
                logger.LogInformation(
                    "Renamed locally observed instance {InstanceId} to {Label} from {Trigger}",
                    instanceId, label, trigger);
            }
            else
            {
                logger.LogDebug(
                    "Refreshed locally observed instance {InstanceId} ({InstanceType}) from {Trigger}",
                    instanceId, instanceType, trigger);
            }

            return new LocalInstanceWrite(updated, Created: false, LabelChanged: changed);
        }

        // Reached only when no row carries this serial. The Id is derived from the serial, so a
        // repeat message for the same serial finds this row on the next lookup instead of
        // inserting a second one.
        var instance = new Instance
        {
            Id = LocalInstanceId.For(instanceId),
            InstanceId = instanceId,
            OrganizationId = null,
            Label = label,
            InstanceType = instanceType,
            Status = ActiveStatus,
            CreatedAt = createdAt(),
            UpdatedAt = now
        };

        await pulse.Instances.AddAsync(instance).ConfigureAwait(false);
        logger.LogInformation(
            "Created locally observed instance {InstanceId} ({InstanceType}) from {Trigger}; Portal has not confirmed it",
            instanceId, instanceType, trigger);
        return new LocalInstanceWrite(instance, Created: true);
    }

    /// <summary>
    /// The display name the traffic reported for its host, or null when there is none worth
    /// recording.
    /// </summary>
    /// <remarks>
    /// Read from the Name entry of <see cref="MessagePayloadDto.Properties"/>.
    /// </remarks>
    private static string? ReportedName(MessagePayloadDto payload)
    {
        if (payload.Properties is null || !payload.Properties.TryGetValue("Name", out var value))
        {
            return null;
        }

        // A Name that is blank after trimming counts as unreported, so it cannot relabel or blank
        // a row.
        var name = value?.ToString()?.Trim();
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>
    /// The install date the traffic reported for its host, falling back to
    /// <paramref name="utcNow"/> when the report carries none worth recording.
    /// </summary>
    /// <remarks>
    /// Read from the Created entry of <see cref="MessagePayloadDto.Properties"/>.
    /// </remarks>
    internal static DateTime ReportedInstallDate(MessagePayloadDto payload, DateTime utcNow)
    {
        if (payload.Properties is null || !payload.Properties.TryGetValue("Created", out var value))
        {
            return utcNow;
        }

        // A value is treated as UTC when it carries no offset. A value in the future, or one that
        // fails to parse, falls back to the current time, so a stored creation time never lies
        // ahead of the write that recorded it.
        return DateTime.TryParse(
            value?.ToString(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var created) && created <= utcNow
            ? created
            : utcNow;
    }
}
