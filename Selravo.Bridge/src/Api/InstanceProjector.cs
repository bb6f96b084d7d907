/*
 * Builds the API's view of configured egress instances. Each call reads the "bridges"
 * configuration section afresh and joins every entry, by ordinal instance id, with the
 * supervisor's plugin statuses and the dispatcher's pump statuses. ProjectAll and Project(string)
 * both go through the private Project overload to produce EgressInstanceDto, while ProjectStatus
 * builds the fuller EgressInstanceStatusDto with plugin and pump sub-objects and a test flag.
 * Configuration decides which instances exist: a config entry with no runtime status still
 * appears, with zero or empty runtime fields. Both DTO kinds carry an empty connection string and
 * expose only a label derived from its server and database keys.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selravo.Bridge.Plugins;

namespace Selravo.Bridge.Api;

public sealed class InstanceProjector
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the enum converter
    /// writes enums as their names; only ReadDetails uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions DetailsJsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    private readonly IConfiguration _configuration;
    private readonly BridgeSupervisor _manager;
    private readonly EgressDispatcher _dispatcher;
    private readonly BridgeOptions _options;

    public InstanceProjector(
        IConfiguration configuration,
        BridgeSupervisor manager,
        EgressDispatcher dispatcher,
        IOptions<BridgeOptions> options)
    {
        _configuration = configuration;
        _manager = manager;
        _dispatcher = dispatcher;
        _options = options.Value;
    }

    public IReadOnlyList<EgressInstanceDto> ProjectAll()
    {
        // ToDictionary throws if two statuses share an instance id, so each source must report an
        // id at most once for this listing to succeed.
        var statuses = _manager.GetStatuses().ToDictionary(s => s.InstanceId, StringComparer.Ordinal);
        var pumps = _dispatcher.GetStatuses().ToDictionary(p => p.InstanceId, StringComparer.Ordinal);
        var configEntries = ReadConfigEntries();
        var result = new List<EgressInstanceDto>(configEntries.Count);
        foreach (var entry in configEntries)
            result.Add(Project(entry, statuses, pumps));
        return result;
    }

    /// <summary>
    /// The config lookup comes first, so runtime statuses are queried only when the id matches an
    /// entry exactly (ordinal, case-sensitive); otherwise the result is null.
    /// </summary>
    public EgressInstanceDto? Project(string instanceId)
    {
        var entry = ReadConfigEntries().FirstOrDefault(e => string.Equals(e.Id, instanceId, StringComparison.Ordinal));
        if (entry is null)
            return null;
        var statuses = _manager.GetStatuses().ToDictionary(s => s.InstanceId, StringComparer.Ordinal);
        var pumps = _dispatcher.GetStatuses().ToDictionary(p => p.InstanceId, StringComparer.Ordinal);
        return Project(entry, statuses, pumps);
    }

    /// <summary>
    /// Uses FirstOrDefault rather than dictionaries, so duplicate ids in the status sources pick
    /// the first match instead of throwing.
    /// </summary>
    public EgressInstanceStatusDto? ProjectStatus(string instanceId)
    {
        var entry = ReadConfigEntries().FirstOrDefault(e => string.Equals(e.Id, instanceId, StringComparison.Ordinal));
        if (entry is null)
            return null;
        var status = _manager.GetStatuses().FirstOrDefault(s => string.Equals(s.InstanceId, instanceId, StringComparison.Ordinal));
        var pump = _dispatcher.GetStatuses().FirstOrDefault(p => string.Equals(p.InstanceId, instanceId, StringComparison.Ordinal));
        // ReadSubscriptions turns a missing Branch or Domain into an empty string, never null. The
        // "main" and "default" fallbacks below therefore apply only when the entry has no
        // subscriptions at all.
        var firstSubscription = entry.Subscriptions.FirstOrDefault();
        // PluginLoaded is true only when the state string is exactly "Running". SupportsTest
        // checks the module registered for the entry's type, not the running instance, so it can
        // be true while the plugin is not loaded.
        return new EgressInstanceStatusDto
        {
            Id = entry.Id,
            Name = entry.Name,
            Description = entry.Description,
            Type = entry.Type,
            Enabled = entry.Enabled,
            Status = _manager.GetInstanceStatus(entry.Id, entry.Enabled),
            Branch = firstSubscription?.Branch ?? "main",
            Domain = firstSubscription?.Domain ?? "default",
            TargetLabel = BuildTargetLabel(entry),
            ConnectionString = "",
            CommandTimeout = entry.CommandTimeout,
            Plugin = status is null ? null : new EgressPluginInfoDto
            {
                TypeName = status.TypeName,
                DirectoryName = status.DirectoryName,
                BindingVersion = status.BindingVersion,
            },
            Pump = new EgressPumpDto
            {
                QueueDepth = pump?.QueueDepth ?? 0,
                DroppedBatches = pump?.DroppedBatches ?? 0,
                UnshippableBatches = pump?.UnshippableBatches ?? 0,
                ChannelCapacity = _options.ChannelCapacity,
                Backpressure = _options.BackpressureMode.ToString(),
            },
            PluginLoaded = string.Equals(status?.Status.State, "Running", StringComparison.Ordinal),
            SupportsTest = _manager.GetModules().TryGetValue(entry.Type, out var typeModule)
                && typeModule is Selravo.Core.Plugins.Abstractions.ITestablePlugin<Selravo.Bridge.Abstractions.IBridgePluginContext>,
            Subscriptions = entry.Subscriptions.Select(ToSubscriptionDto).ToArray(),
        };
    }

    /// <summary>
    /// Shared by ProjectAll and Project(string), which build the status dictionaries once per call.
    /// An instance absent from those dictionaries gets zero counts, an empty directory name and
    /// binding version 0.
    /// </summary>
    private EgressInstanceDto Project(
        ConfigEntry entry,
        IReadOnlyDictionary<string, PluginStatus> statusById,
        IReadOnlyDictionary<string, PumpStatus> pumpById)
    {
        // GetValueOrDefault yields null for an unknown id, which the null-conditional reads below
        // turn into defaults.
        var status = statusById.GetValueOrDefault(entry.Id);
        var pump = pumpById.GetValueOrDefault(entry.Id);
        var firstSubscription = entry.Subscriptions.FirstOrDefault();
        return new EgressInstanceDto
        {
            Id = entry.Id,
            Name = entry.Name,
            Description = entry.Description,
            Type = entry.Type,
            Enabled = entry.Enabled,
            Branch = firstSubscription?.Branch ?? "main",
            Domain = firstSubscription?.Domain ?? "default",
            Status = _manager.GetInstanceStatus(entry.Id, entry.Enabled),
            ConnectionString = "",
            TargetLabel = BuildTargetLabel(entry),
            CommandTimeout = entry.CommandTimeout,
            Backpressure = _options.BackpressureMode.ToString(),
            ChannelCapacity = _options.ChannelCapacity,
            QueueDepth = pump?.QueueDepth ?? 0,
            DroppedBatches = pump?.DroppedBatches ?? 0,
            DirectoryName = status?.DirectoryName ?? string.Empty,
            BindingVersion = status?.BindingVersion ?? 0,
            Issue = null,
            Subscriptions = entry.Subscriptions.Select(ToSubscriptionDto).ToArray(),
        };
    }

    /// <summary>
    /// Id is the composite Key rather than the configured name, and State is a fixed string that is
    /// not read from any runtime source.
    /// </summary>
    private static EgressSubscriptionDto ToSubscriptionDto(ConfigSubscription s) => new()
    {
        Id = s.Key,
        Name = s.Name,
        Branch = s.Branch,
        Domain = s.Domain,
        Mode = s.Mode,
        TypeUri = s.TypeUri,
        InstanceUri = s.InstanceUri,
        PropertyUri = s.PropertyUri,
        EmitFullRow = s.EmitFullRow,
        IncludeWatermarks = s.IncludeWatermarks,
        Details = s.Details,
        State = "subscribed",
    };

    /// <summary>
    /// "Server=db1;Database=Orders" gives "db1 · Orders"; "Data Source=db1" alone gives "db1"; an
    /// empty string, or one without any of the four keys, falls back to the plugin type.
    /// </summary>
    private static string BuildTargetLabel(ConfigEntry entry)
    {
        if (string.IsNullOrEmpty(entry.ConnectionString))
            return entry.Type;

        var server = ExtractKey(entry.ConnectionString, "Server", "Data Source");
        var database = ExtractKey(entry.ConnectionString, "Database", "Initial Catalog");
        if (server is not null && database is not null)
            return $"{server} · {database}";
        return server ?? database ?? entry.Type;
    }

    /// <summary>
    /// The first part of the string whose name matches any key wins, in the string's order, not the
    /// order of keys. With "Data Source=a;Server=b" the result is "a". Only the first '=' splits a
    /// part, so a value may itself contain '='.
    /// </summary>
    private static string? ExtractKey(string connectionString, params string[] keys)
    {
        foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // eq > 0 skips parts with no '=' and parts that begin with '=', which would have an
            // empty name.
            var eq = part.IndexOf('=');
            if (eq > 0)
            {
                var name = part[..eq].Trim();
                var value = part[(eq + 1)..].Trim();
                if (keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
                    return value;
            }
        }

        return null;
    }

    private sealed class ConfigEntry
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public string? Description { get; init; }
        public required string Type { get; init; }
        public required bool Enabled { get; init; }
        public required string ConnectionString { get; init; }
        public required string CommandTimeout { get; init; }
        public required List<ConfigSubscription> Subscriptions { get; init; }
    }

    private sealed class ConfigSubscription
    {
        public required string Name { get; init; }
        public required string Branch { get; init; }
        public required string Domain { get; init; }
        public required string Mode { get; init; }
        public string? TypeUri { get; init; }
        public string? InstanceUri { get; init; }
        public string? PropertyUri { get; init; }
        public required bool EmitFullRow { get; init; }
        public required bool IncludeWatermarks { get; init; }
        public JsonElement? Details { get; init; }
        /// <summary>
        /// Null URIs become empty segments, e.g. "main|default|M||urn:i|". Two subscriptions with
        /// equal fields but different names produce the same key.
        /// </summary>
        public string Key => $"{Branch}|{Domain}|{Mode}|{TypeUri}|{InstanceUri}|{PropertyUri}";
    }

    /// <summary>
    /// Each child key of "bridges" is the instance id. Children without a non-blank type are
    /// skipped entirely. Name falls back to the id when missing or empty, and enabled defaults to
    /// true. CommandTimeout stays a string, defaulting to "00:00:30".
    /// </summary>
    private List<ConfigEntry> ReadConfigEntries()
    {
        var typeModules = _manager.GetModules();
        var entries = new List<ConfigEntry>();
        var bridgesSection = _configuration.GetSection("bridges");
        foreach (var child in bridgesSection.GetChildren())
        {
            var id = child.Key;
            var type = child["type"];
            if (string.IsNullOrWhiteSpace(type))
                continue;

            var configSection = child.GetSection("config");
            // An instance whose type has no registered module gets a null subscription type, which
            // makes every subscription's Details null.
            var subscriptionType = typeModules.TryGetValue(type, out var typeModule) ? typeModule.SubscriptionType : null;

            entries.Add(new ConfigEntry
            {
                Id = id,
                Name = child["name"] is { Length: > 0 } n ? n : id,
                Description = child["description"],
                Type = type,
                Enabled = child.GetValue("enabled", true),
                ConnectionString = configSection["ConnectionString"] ?? string.Empty,
                CommandTimeout = configSection["CommandTimeout"] ?? "00:00:30",
                Subscriptions = ReadSubscriptions(configSection.GetSection("Subscriptions"), subscriptionType),
            });
        }

        return entries;
    }

    /// <summary>
    /// Each child key becomes the subscription's name. EmitFullRow defaults to true and
    /// IncludeWatermarks to false when absent.
    /// </summary>
    private static List<ConfigSubscription> ReadSubscriptions(IConfigurationSection section, Type? subscriptionType)
    {
        var result = new List<ConfigSubscription>();
        foreach (var child in section.GetChildren())
        {
            result.Add(new ConfigSubscription
            {
                Name = child.Key,
                Branch = child["Branch"] ?? string.Empty,
                Domain = child["Domain"] ?? string.Empty,
                Mode = child["Mode"] ?? string.Empty,
                TypeUri = child["TypeUri"],
                InstanceUri = child["InstanceUri"],
                PropertyUri = child["PropertyUri"],
                EmitFullRow = child.GetValue("EmitFullRow", true),
                IncludeWatermarks = child.GetValue("IncludeWatermarks", false),
                Details = ReadDetails(child, subscriptionType),
            });
        }

        return result;
    }

    /// <summary>The plugin's settings for one subscription, bound to its subscription type and
    /// returned as plain JSON data.</summary>
    private static JsonElement? ReadDetails(IConfigurationSection section, Type? subscriptionType)
    {
        // Without a subscription type there is nothing to bind against, so no details are
        // produced.
        if (subscriptionType is null)
            return null;

        try
        {
            // Get returns null when the section holds no values, in which case Details is null
            // rather than an empty object.
            var options = section.Get(subscriptionType);
            return options is null
                ? null
                : JsonSerializer.SerializeToElement(options, subscriptionType, DetailsJsonOptions);
        }
        catch (Exception)
        {
            // Details that fail to bind shouldn't fail the whole listing.
            return null;
        }
    }
}
