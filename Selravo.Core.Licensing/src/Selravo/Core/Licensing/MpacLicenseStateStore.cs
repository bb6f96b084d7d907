using MessagePack;
using MessagePack.Resolvers;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Licensing;

/// <summary>
/// Keeps the running <see cref="LicenseState"/> in a MessagePack file (<see cref="LicenseStateEnt"/>)
/// beside the instance's other licensing files, written after every change so a restart resumes the
/// rate windows and the clock watermark where they stood.
/// </summary>
public sealed class MpacLicenseStateStore : ILicenseStateStore
{
    /// <summary>The same options the anchor file is written with: LZ4 block-array compression.</summary>
    private static readonly MessagePackSerializerOptions Opts =
        MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(MessagePack.GeneratedMessagePackResolver.Instance, StandardResolver.Instance))
            .WithCompression(MessagePackCompression.Lz4BlockArray);

    private readonly string _file;
    private readonly string _component;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly LicenseState _state;

    /// <param name="dataPath">The component's data directory.</param>
    /// <param name="component">The component name, for the file name and the log.</param>
    /// <param name="logger">Where read and write failures are logged.</param>
    public MpacLicenseStateStore(string dataPath, string component, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataPath);
        ArgumentException.ThrowIfNullOrEmpty(component);

        _component = component;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _file = Path.Combine(dataPath, $"{component.ToLowerInvariant()}.license.state");
        _state = Read();
    }

    /// <inheritdoc />
    public LicenseState Current
    {
        get
        {
            lock (_gate)
                return _state;
        }
    }

    /// <inheritdoc />
    public void Update(Action<LicenseState> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);

        lock (_gate)
        {
            mutate(_state);
            Write();
        }
    }

    private LicenseState Read()
    {
        if (!File.Exists(_file))
            return new LicenseState();

        try
        {
            using FileStream fs = new(_file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var ent = MessagePackSerializer.Deserialize<LicenseStateEnt>(fs, Opts);
            return new LicenseState
            {
                LastSeenUtc = ent.LastSeenUtc,
                Accumulators = (ent.Accumulators ?? new())
                    .ToDictionary(kv => kv.Key, kv => new RateAccumulator(kv.Value.WindowStart, kv.Value.Value)),
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning("{Component} license state file {File} could not be read ({Error}); starting from an empty state",
                _component, _file, ex.Message);
            return new LicenseState();
        }
    }

    private void Write()
    {
        var ent = new LicenseStateEnt
        {
            LastSeenUtc = _state.LastSeenUtc,
            Accumulators = (_state.Accumulators ?? new())
                .ToDictionary(kv => kv.Key, kv => new RateAccumulatorEnt { WindowStart = kv.Value.WindowStart, Value = kv.Value.Value }),
        };

        var temp = _file + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            using (FileStream fs = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                MessagePackSerializer.Serialize(fs, ent, Opts);
                fs.Flush(flushToDisk: true);
            }

            File.Move(temp, _file, overwrite: true);
        }
        catch (Exception ex)
        {
            // The in-memory state stands; the next change tries the write again.
            _logger.LogWarning("{Component} could not write license state {File}: {Error}", _component, _file, ex.Message);
        }
    }
}
