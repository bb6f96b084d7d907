using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// <see cref="IEgressTarget"/> that writes each rowset of values through a configured SQL
/// statement (ADR-0160 §4.1). Each subscription's rowset is turned into one parameter set per
/// row and handed, as one batch, to the <see cref="ISqlEgressExecutor"/> against the configured
/// connection. A failed batch throws, so it is retried under at-least-once redelivery.
/// </summary>
public sealed class SqlEgressWriter : IEgressTarget
{
    private readonly ISqlEgressExecutor _executor;
    private readonly ILogger _log;
    private volatile Config _config;

    /// <summary>Subscription keys whose first incoming rowset has already been logged at <see cref="LogLevel.Information"/>, so each wiring gets one shape diagnostic.</summary>
    private readonly ConcurrentDictionary<string, byte> _describedSubs = new(StringComparer.Ordinal);

    public SqlEgressWriter(
        SqlEgressConnection connection,
        IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> subscriptions,
        ISqlEgressExecutor executor,
        ILogger log)
    {
        _executor = executor;
        _log = log;
        _config = Config.From(connection, subscriptions);
    }

    /// <summary>Swaps the config the next batch executes against; in-flight batches complete on their snapshot.</summary>
    public void UpdateConfig(
        SqlEgressConnection connection,
        IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> subscriptions)
    {
        _config = Config.From(connection, subscriptions);
        // Cleared so every subscription logs its shape once more under the new mapping.
        _describedSubs.Clear();
    }

    /// <inheritdoc />
    public async Task OnRowSetAsync(EgressBatch batch, CancellationToken ct)
    {
        // Read the volatile field once so a concurrent UpdateConfig cannot mix the connection of
        // one config with the mapping of another within this batch.
        var config = _config;
        if (!config.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out var entry))
        {
            _log.LogWarning(
                "Received a rowset for subscription '{Key}' with no matching SQL mapping; dropping {Rows} row(s).",
                batch.Subscription.Key, batch.Rows.RowCount);
            return;
        }
        // Checked after the mapping lookup so an unmapped subscription is still warned about even
        // when empty; an empty rowset never reaches the executor.
        if (batch.Rows.RowCount == 0) return;

        // One-shot wiring diagnostic: the column set the feed surface actually resolved (derived
        // ones included), which is what a sink's template columns must name.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            var columns = string.Join(", ",
                batch.Rows.Columns.Select(c => $"{c.PropertyUri} ({c.Type})"));
            _log.LogInformation(
                "Egress subscription [{Mode} {Property}] first rowset has {Count} column(s): {Columns}",
                batch.Subscription.Mode, batch.Subscription.PropertyUri ?? batch.Subscription.TypeUri,
                batch.Rows.Columns.Count, columns);
        }

        // Parameter values are pulled from the row's cells by name, never by position, so
        // reordering the source columns has no effect on what gets written.
        var parameterSets = new List<IReadOnlyList<SqlParam>>(batch.Rows.RowCount);
        foreach (var row in batch.Rows.Rows)
            parameterSets.Add(BuildParameters(row, batch, entry));

        await _executor.ExecuteBatchAsync(
            config.Connection.ConnectionString, config.Connection.CommandTimeout,
            entry.Sql, parameterSets, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Descriptions ride the same per-wiring SQL statement as value rows (see
    /// <see cref="BuildDescriptionRows"/>).
    /// </remarks>
    public async Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken ct)
    {
        var config = _config;
        if (!config.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out var entry))
        {
            _log.LogWarning(
                "Received a type description for subscription '{Key}' with no matching SQL mapping; dropping it.",
                batch.Subscription.Key);
            return;
        }

        // Shares the described-key set with value rowsets, so whichever kind arrives first for a
        // key takes the one diagnostic.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            _log.LogInformation(
                "Type description subscription [{TypeUri}] has {Columns} column(s) and {Members} enumeration member(s)",
                batch.Raw.TypeUri, batch.Leaves.Count, batch.Raw.EnumType?.Members.Length ?? 0);
        }

        await _executor.ExecuteBatchAsync(
            config.Connection.ConnectionString, config.Connection.CommandTimeout,
            entry.Sql, BuildDescriptionRows(batch), ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Nothing to do: the SQL sink keeps no per-subscription state to reset.
    /// </remarks>
    public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>
    /// Maps one Atlas row onto its declared parameters, by source column name. Keys carry the
    /// <c>@</c> sigil. Cells that are missing, not present, or null bind to DBNull (the column
    /// stays NULL for that row).
    /// </summary>
    private static IReadOnlyList<SqlParam> BuildParameters(
        EgressRow row, EgressBatch batch, MappedSubscription entry)
    {
        // The four fixed parameters always come first, so a configured source column named
        // InstanceUri, Watermark, Anchor or EmitTime adds a second parameter with the same key
        // rather than replacing it; capacity is the mapped columns plus these four.
        var parameters = new List<SqlParam>(entry.SourceColumns.Count + 4)
        {
            new("@InstanceUri", (object?)row.InstanceUri ?? (object?)batch.Subscription.InstanceUri ?? DBNull.Value),
            new("@Watermark", row.Watermark.HasValue ? row.Watermark.Value : DBNull.Value),
            new("@Anchor", row.Anchor.HasValue ? row.Anchor.Value : DBNull.Value),
            new("@EmitTime", batch.EmitTime),
        };

        foreach (var (paramName, sourceColumn) in entry.SourceColumns)
        {
            object? value = DBNull.Value;
            // A cell counts only when it exists, is present and is non-null; anything else leaves
            // the parameter as DBNull.
            if (row.TryGetCell(sourceColumn, out var cell) && cell.IsPresent && !cell.IsNull)
                value = cell.Value;
            // A present, non-null cell can still carry a null Value, so it is coalesced to DBNull
            // as well.
            parameters.Add(new(paramName, value ?? DBNull.Value));
        }
        return parameters;
    }

    /// <summary>
    /// Flattens a description batch to one row per described column (named through
    /// <see cref="SqlEgressDescriptionColumns.Names"/>, in column order), then one per
    /// enumeration member — or a single leaf-null row when there are neither, so the type
    /// itself still gets written. The leaf columns, <c>@Column</c>, and the member columns are
    /// NULL where the row has no such part. Pure; internal for tests.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<SqlParam>> BuildDescriptionRows(
        EgressDescriptionBatch batch)
    {
        var raw = batch.Raw;
        var typeKind = EgressDescriptionJsonPayload.KindName(raw.Kind);
        var members = raw.EnumType?.Members ?? [];

        // Capacity covers leaves plus members; the fallback row is the only case beyond that, when
        // both are zero.
        var rows = new List<IReadOnlyList<SqlParam>>(batch.Leaves.Count + members.Length);
        var columnNames = SqlEgressDescriptionColumns.Names(batch.Leaves);
        // columnNames is indexed in step with Leaves, so Names must return one name per leaf in
        // the same order.
        for (var ci = 0; ci < batch.Leaves.Count; ci++)
            rows.Add(BuildDescriptionRow(batch, typeKind, batch.Leaves[ci], column: columnNames[ci]));
        foreach (var member in members)
            rows.Add(BuildDescriptionRow(batch, typeKind, null, member: member));
        // With no leaves and no members the type still gets one row, with every leaf, column and
        // member parameter NULL.
        if (rows.Count == 0)
            rows.Add(BuildDescriptionRow(batch, typeKind, null));
        return rows;
    }

    private static IReadOnlyList<SqlParam> BuildDescriptionRow(
        EgressDescriptionBatch batch, string typeKind,
        EgressSchemaLeaf? leaf, string? column = null, EnumMemberDto? member = null)
    {
        var raw = batch.Raw;
        // The key type is the same on every row of a type, including leaf rows, whenever the type
        // is an enumeration.
        var keyType = raw.EnumType?.KeyType;
        return
        [
            new("@TypeUri", raw.TypeUri),
            new("@TypeLabel", raw.Label ?? (object)DBNull.Value),
            new("@TypeKind", typeKind),
            new("@ParentUri", raw.ParentUri ?? (object)DBNull.Value),
            new("@Generation", raw.Generation),
            new("@EmitTime", batch.EmitTime),
            new("@Deleted", raw.Deleted),
            new("@Path", leaf?.Path ?? (object)DBNull.Value),
            new("@Column", column ?? (object)DBNull.Value),
            new("@PropertyUri", leaf?.PropertyUri ?? (object)DBNull.Value),
            new("@LeafTypeUri", leaf?.TypeUri ?? (object)DBNull.Value),
            new("@LeafKind", leaf is null ? DBNull.Value : EgressDescriptionJsonPayload.NodeKindName(leaf.Kind)),
            new("@IsTimeAxis", leaf is null ? DBNull.Value : leaf.IsTimeAxis),
            new("@EnumTypeUri", leaf?.EnumTypeUri ?? (object)DBNull.Value),
            new("@EnumKeyType", keyType ?? (object)DBNull.Value),
            new("@MemberKey", member?.Key ?? (object)DBNull.Value),
            new("@MemberName", member?.Name ?? (object)DBNull.Value),
            new("@MemberLabel", member?.Label ?? (object)DBNull.Value),
        ];
    }

    /// <summary>
    /// Immutable snapshot of connection and mapping; replaced whole by UpdateConfig, never mutated.
    /// </summary>
    private sealed class Config
    {
        public required SqlEgressConnection Connection { get; init; }

        public required IReadOnlyDictionary<string, MappedSubscription> BySubscriptionKey { get; init; }

        public static Config From(
            SqlEgressConnection connection,
            IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> subscriptions)
        {
            var byKey = new Dictionary<string, MappedSubscription>(StringComparer.Ordinal);
            foreach (var (configuredKey, options) in subscriptions)
            {
                // Subscriptions the converter rejects are skipped here, so their rowsets later hit
                // the no-mapping warning and are dropped.
                if (!SqlEgressSubscriptionConverter.TryToEgressSubscription(configuredKey, options, out var subscription))
                    continue;
                var columns = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (paramName, column) in options.SourceColumns)
                    columns[paramName.StartsWith('@') ? paramName : "@" + paramName] = column;
                // Two configured keys that resolve to the same subscription key collapse to one
                // entry, the last one enumerated.
                byKey[subscription.Key] = new MappedSubscription(options.Sql, columns);
            }
            return new Config { Connection = connection, BySubscriptionKey = byKey };
        }
    }

    private sealed record MappedSubscription(
        string Sql,
        IReadOnlyDictionary<string, string> SourceColumns);
}
