using MessagePack;
using MessagePack.Resolvers;
using Microsoft.Extensions.Logging;
using Selravo.Portal.Shared.Instances;

namespace Selravo.Core.Licensing;

/// <summary>
/// This install's own identity, kept in <c>{component}.state</c> in the data directory: when it was
/// created, its key (which is its licence-bound serial), and the name and description an
/// administrator gave it. Written by the committed <c>InstanceInfoFormatter</c>.
/// </summary>
public sealed class InstanceInfo
{
    /// <summary>Reading and writing share these options: the generated formatters, LZ4 block-array compression.</summary>
    private static readonly MessagePackSerializerOptions Opts =
        MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(MessagePack.GeneratedMessagePackResolver.Instance, StandardResolver.Instance))
            .WithCompression(MessagePackCompression.Lz4BlockArray);

    /// <summary>When this install was first set up (UTC).</summary>
    public DateTime Created { get; set; }

    /// <summary>The key minted for this install at creation.</summary>
    public string Key { get; set; } = "";

    /// <summary>The administrator's display name; null when unset.</summary>
    public string? Name { get; set; }

    /// <summary>The administrator's description; null when unset.</summary>
    public string? Description { get; set; }

    /// <summary>The version of the build that last wrote the file.</summary>
    public string? Version { get; set; }

    /// <summary>The licence-bound serial of this install.</summary>
    public string Serial => Key;

    /// <summary>Whether this identity is on disk; false when it was minted but could not be written.</summary>
    public bool IdentityPersisted { get; private set; }

    /// <summary>The instant grace is measured from: the creation instant, null when it is unset.</summary>
    public DateTime? GraceAnchorUtc => Created == default ? null : Created;

    /// <summary>The display name, or <paramref name="fallback"/> when none is set.</summary>
    public string DisplayName(string fallback) => string.IsNullOrWhiteSpace(Name) ? fallback : Name;

    /// <summary>Loads this install's identity, creating it on a first start.</summary>
    public static InstanceInfo Initialize(ILogger logger, string component, string dataPath)
        => Initialize(logger, component, dataPath, out _);

    /// <summary>
    /// Loads this install's identity, creating it on a first start.
    /// </summary>
    /// <param name="logger">Where the outcome is logged.</param>
    /// <param name="component">The component, for the file name and the log.</param>
    /// <param name="dataPath">The component's data directory.</param>
    /// <param name="lifecycleEvents">
    /// Integrity records found while loading: a <c>Mismatch</c> when the identity file is gone but the
    /// licence anchor written beside it is still there, so the identity had to be minted again.
    /// </param>
    /// <exception cref="InvalidDataException">The identity file exists but cannot be read.</exception>
    public static InstanceInfo Initialize(
        ILogger logger,
        string component,
        string dataPath,
        out IReadOnlyList<InstanceLifecycleEvent> lifecycleEvents)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrEmpty(component);
        ArgumentException.ThrowIfNullOrEmpty(dataPath);

        lifecycleEvents = [];
        var file = FileOf(component, dataPath);

        if (File.Exists(file))
        {
            var loaded = Read(file);
            loaded.IdentityPersisted = true;
            logger.LogInformation("{Component} instance {Serial} created {Created:u}", component, loaded.Serial, loaded.Created);
            return loaded;
        }

        var info = new InstanceInfo
        {
            Created = DateTime.UtcNow,
            Key = Guid.NewGuid().ToString("N"),
            Version = CurrentVersion,
        };
        info.IdentityPersisted = TryWrite(file, info, logger, component);

        // The anchor outlives a wiped identity file: a new identity beside an old anchor is reported.
        var anchorFile = Path.Combine(dataPath, $"{component.ToLowerInvariant()}.anchor");
        if (File.Exists(anchorFile))
        {
            logger.LogWarning("{Component} instance file {File} was missing while {Anchor} exists; a new identity {Serial} was created",
                component, file, anchorFile, info.Serial);
            lifecycleEvents =
            [
                new InstanceLifecycleEvent(component, info.Serial, info.Version ?? "", "Mismatch",
                    new Dictionary<string, string>
                    {
                        ["File"] = file,
                        ["SN"] = info.Serial,
                        ["Reason"] = "StateMissing",
                    }),
            ];
        }
        else
        {
            logger.LogInformation("{Component} created instance {Serial}", component, info.Serial);
        }

        return info;
    }

    /// <summary>
    /// Stores a new display name and description, keeping the identity, and returns what was written.
    /// </summary>
    public static InstanceInfo Save(string component, string dataPath, string? name, string? description)
    {
        ArgumentException.ThrowIfNullOrEmpty(component);
        ArgumentException.ThrowIfNullOrEmpty(dataPath);

        var file = FileOf(component, dataPath);
        var info = File.Exists(file)
            ? Read(file)
            : new InstanceInfo { Created = DateTime.UtcNow, Key = Guid.NewGuid().ToString("N") };

        info.Name = name;
        info.Description = description;
        info.Version = CurrentVersion;

        Directory.CreateDirectory(dataPath);
        var temp = file + ".tmp";
        using (FileStream fs = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            MessagePackSerializer.Serialize(fs, info, Opts);
            fs.Flush(flushToDisk: true);
        }

        File.Move(temp, file, overwrite: true);
        info.IdentityPersisted = true;
        return info;
    }

    private static string FileOf(string component, string dataPath)
        => Path.Combine(dataPath, $"{component.ToLowerInvariant()}.state");

    private static string CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    private static InstanceInfo Read(string file)
    {
        InstanceInfo info;
        try
        {
            using FileStream fs = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            info = MessagePackSerializer.Deserialize<InstanceInfo>(fs, Opts);
        }
        catch (Exception ex) when (ex is MessagePackSerializationException or EndOfStreamException)
        {
            throw new InvalidDataException($"The instance file {file} cannot be read: {ex.Message}", ex);
        }

        if (!InstanceSerial.IsWellFormed(info.Key))
            throw new InvalidDataException($"The instance file {file} holds no valid serial.");

        return info;
    }

    private static bool TryWrite(string file, InstanceInfo info, ILogger logger, string component)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using FileStream fs = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            MessagePackSerializer.Serialize(fs, info, Opts);
            fs.Flush(flushToDisk: true);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning("{Component} could not write instance file {File}: {Error}", component, file, ex.Message);
            return false;
        }
    }
}
