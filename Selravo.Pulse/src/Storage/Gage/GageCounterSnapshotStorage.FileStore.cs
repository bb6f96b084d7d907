/*
 * Stores a gage counter snapshot, a two-level map from scope to metric to window counter, as one
 * LZ4-compressed MessagePack file and reads it back. SaveAsync copies the domain counters into
 * entity structs, writes them to a sibling ".tmp" file and then moves that file over the live one.
 * LoadAsync reverses the mapping and returns an empty snapshot when no file exists. Both methods
 * build the same path from the options' Path and File.
 */
using Microsoft.Extensions.Logging;
using MessagePack;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

/// <summary>
/// File-based <see cref="IGageCounterSnapshotStore"/>. Single blob under
/// <see cref="MpacStorageOptions.Path"/> + <see cref="MpacStorageOptions.File"/>,
/// MPac + LZ4 — same toolchain the entity stores use.
/// </summary>
public sealed class GageCounterSnapshotStorage : IGageCounterSnapshotStore
{
    private readonly MessagePackSerializerOptions _serializerOptions;
    private readonly ILogger _logger;
    private readonly string _path;
    private readonly string _file;

    public GageCounterSnapshotStorage(MpacStorageOptions options)
    {
        // Save and load share this one options instance, so data is read back with the same
        // compression it was written with.
        _serializerOptions = MessagePackSerializerOptions.Standard
            .WithCompression(MessagePackCompression.Lz4BlockArray);
        _logger = options.Logger;
        _path = options.Path;
        _file = options.File;
    }

    public async Task SaveAsync(GageCounterSnapshot snapshot)
    {
        // Creates a missing directory so the first save into a new path can open its temp file.
        Directory.CreateDirectory(_path);
        // Copies each scope and metric into entity structs so the serializer works on the
        // key-annotated shapes rather than the domain types.
        var entity = new GageCounterSnapshotEnt
        {
            FlushedAt = snapshot.FlushedAt,
            Counters = snapshot.Counters.ToDictionary(
                scope => scope.Key,
                scope => scope.Value.ToDictionary(
                    metric => metric.Key,
                    metric => new WindowCounterEnt
                    {
                        WindowStart = metric.Value.WindowStart,
                        Accumulated = metric.Value.Accumulated,
                    })),
        };

        var file = Path.Combine(_path, _file);
        // The temp file sits in the same directory as the target, next to the live file.
        var tmp = file + ".tmp";

        // FileMode.Create truncates any temp file left by an earlier save that did not finish.
        await using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await MessagePackSerializer.SerializeAsync(stream, entity, _serializerOptions);
            // Flushes before disposal so every byte is in the temp file before the move.
            await stream.FlushAsync();
        }
        // Atomic swap — a half-written tmp never replaces the live snapshot.
        File.Move(tmp, file, overwrite: true);

        // The count covers scopes only, not the metrics inside them.
        _logger.LogDebug("{Component}: Saved snapshot of {Count} scope(s).", _file, entity.Counters.Count);
    }

    public async Task<GageCounterSnapshot> LoadAsync()
    {
        var file = Path.Combine(_path, _file);
        // A missing file, as on a first run, yields the empty snapshot instead of an exception.
        if (!File.Exists(file))
            return GageCounterSnapshot.Empty;

        await using var stream = File.OpenRead(file);
        var entity = await MessagePackSerializer.DeserializeAsync<GageCounterSnapshotEnt>(stream, _serializerOptions);

        // A null Counters map in the stored entity becomes an empty dictionary.
        return new GageCounterSnapshot
        {
            FlushedAt = entity.FlushedAt,
            Counters = entity.Counters?.ToDictionary(
                           scope => scope.Key,
                           scope => scope.Value.ToDictionary(
                               metric => metric.Key,
                               metric => new WindowCounter(metric.Value.WindowStart, metric.Value.Accumulated)))
                       ?? new Dictionary<string, Dictionary<string, WindowCounter>>(),
        };
    }
}
