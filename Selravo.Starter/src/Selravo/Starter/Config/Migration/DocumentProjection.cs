/*
 * Converts services.config between its JSON form and records. Readers turn the stacks and services
 * containers into StackRecord and ServiceRecord lists, using the id for a missing name and
 * defaults for missing dependency fields. Editors change one entry in place and return the same
 * document so calls can be chained. Editors that add find or create their container, while editors
 * that change an existing service do nothing when the id is absent. SeedV1Document and
 * MintUniqueId take the id generator as a function, such as StackId.New.
 */
using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Migration;
using Selravo.Starter.Startup;

namespace Selravo.Starter.Config.Migration;

/// <summary>
/// Reads and edits the v1 services.config document:
/// <code>
/// { "version": "…", "schemas": { … },
///   "stacks":   { "stk_…": { "name": "…" } },
///   "services": { "svc_…": { "name": "…", "type": "…", "stack": "stk_…", "enabled": true,
///                            "dependsOn": [ "svc_…" | { "service": "svc_…", "condition": "Started",
///                                           "probe": "PortOpen", "timeoutSeconds": 30, "onParentStop": "Stop" } ],
///                            "config": { … } } } }
/// </code>
/// Edits mutate the document handed in (callers pass a copy) and return it.
/// </summary>
public static class DocumentProjection
{
    /// <summary>
    /// Top-level keys shared with ServicesV1Step and ServicesMigrations; IsV1 checks that both hold
    /// objects.
    /// </summary>
    public const string StacksKey = "stacks";
    public const string ServicesKey = "services";
    public const string DefaultStackName = "Default";

    /// <summary>How long a dependent waits for an unmet dependency when the edge names no timeout.</summary>
    public static readonly TimeSpan DefaultDependencyTimeout = TimeSpan.FromSeconds(30);

    /// <summary>A fresh document at the current release with one empty default stack.</summary>
    public static JsonObject SeedV1Document(Func<string> newStackId)
    {
        // The generator is called once, so a seeded document has exactly one stack, named Default,
        // and no services.
        var document = new JsonObject
        {
            [StacksKey] = new JsonObject { [newStackId()] = new JsonObject { ["name"] = DefaultStackName } },
            [ServicesKey] = new JsonObject()
        };
        VersionHeader.WriteDocumentVersion(document, ReleaseVersion.Current);
        return document;
    }

    /// <summary>Whether the document already has the v1 shape (id-keyed stacks and services).</summary>
    public static bool IsV1(JsonObject document) =>
        document[StacksKey] is JsonObject && document[ServicesKey] is JsonObject;

    public static IReadOnlyList<StackRecord> ReadStacks(JsonObject document)
    {
        var stacks = new List<StackRecord>();
        if (document[StacksKey] is not JsonObject container)
            return stacks;
        // Non-object entries are skipped; a stack with no string name takes its id as name, e.g.
        // "stk_a": {} reads as StackRecord("stk_a", "stk_a").
        foreach (var (id, node) in container)
            if (node is JsonObject stack)
                stacks.Add(new StackRecord(id, ReadString(stack, "name") ?? id));
        return stacks;
    }

    public static IReadOnlyList<ServiceRecord> ReadServices(JsonObject document)
    {
        var services = new List<ServiceRecord>();
        if (document[ServicesKey] is not JsonObject container)
            return services;
        foreach (var (id, node) in container)
        {
            if (node is not JsonObject service)
                continue;
            // Missing type and stack become empty strings; enabled is true only for a JSON boolean
            // true, so a string "true" or a missing flag reads as disabled.
            services.Add(new ServiceRecord(
                id,
                ReadString(service, "name") ?? id,
                ReadString(service, "type") ?? string.Empty,
                ReadString(service, "stack") ?? string.Empty,
                service["enabled"] is JsonValue enabled && enabled.TryGetValue<bool>(out var on) && on,
                ReadDependencies(service["dependsOn"])));
        }
        return services;
    }

    /// <summary>The stored config payload of a service, or null when the service does not exist.</summary>
    public static JsonNode? GetServiceConfig(JsonObject document, string id)
    {
        if (FindService(document, id) is not { } service)
            return null;
        // An existing service without a config key yields a new empty object, so callers can tell
        // a missing service (null) from an empty payload.
        return service["config"] ?? new JsonObject();
    }

    /// <summary>Draws ids from <paramref name="newId"/> until one is not in use.</summary>
    public static string MintUniqueId(IEnumerable<string> idsInUse, Func<string> newId)
    {
        // Ordinal comparison, so ids differing only in case count as distinct; the generator is
        // called at least once and again for each collision.
        var taken = new HashSet<string>(idsInUse, StringComparer.Ordinal);
        string id;
        do id = newId();
        while (taken.Contains(id));
        return id;
    }

    public static JsonObject AppendService(JsonObject document, string id, string name, string type, string stackId, bool enabled, JsonNode config)
    {
        // Overwrites any entry with the same id and stores a deep clone of config, so later edits
        // to the caller's node do not reach the document; no dependsOn is written.
        Services(document)[id] = new JsonObject
        {
            ["name"] = name,
            ["type"] = type,
            ["stack"] = stackId,
            ["enabled"] = enabled,
            ["config"] = config.DeepClone()
        };
        return document;
    }

    public static JsonObject ReplaceServiceConfig(JsonObject document, string id, string name, JsonNode config)
    {
        // An unknown id leaves the document unchanged, as in SetEnabled and SetStack; SetStack
        // does not check that the stack exists.
        if (FindService(document, id) is { } service)
        {
            service["name"] = name;
            service["config"] = config.DeepClone();
        }
        return document;
    }

    public static JsonObject SetEnabled(JsonObject document, string id, bool enabled)
    {
        if (FindService(document, id) is { } service)
            service["enabled"] = enabled;
        return document;
    }

    public static JsonObject SetStack(JsonObject document, string id, string stackId)
    {
        if (FindService(document, id) is { } service)
            service["stack"] = stackId;
        return document;
    }

    public static JsonObject RemoveService(JsonObject document, string id)
    {
        Services(document).Remove(id);
        return document;
    }

    public static JsonObject AppendStack(JsonObject document, string id, string name)
    {
        Stacks(document)[id] = new JsonObject { ["name"] = name };
        return document;
    }

    public static JsonObject RenameStack(JsonObject document, string id, string name)
    {
        // An unknown stack id leaves the stacks unchanged, though Stacks still creates an empty
        // container when none exists.
        if (Stacks(document)[id] is JsonObject stack)
            stack["name"] = name;
        return document;
    }

    public static JsonObject RemoveStack(JsonObject document, string id)
    {
        Stacks(document).Remove(id);
        return document;
    }

    /// <summary>
    /// A read-only lookup: unlike Services and Stacks it never creates a missing container, so the
    /// change-only editors add nothing for an unknown id.
    /// </summary>
    private static JsonObject? FindService(JsonObject document, string id) =>
        document[ServicesKey] is JsonObject container ? container[id] as JsonObject : null;

    private static JsonObject Services(JsonObject document) => Container(document, ServicesKey);

    private static JsonObject Stacks(JsonObject document) => Container(document, StacksKey);

    /// <summary>
    /// Replaces a missing or non-object value under key with a new empty object and returns it, so
    /// the append and remove editors work on a malformed document.
    /// </summary>
    private static JsonObject Container(JsonObject document, string key)
    {
        if (document[key] is JsonObject container)
            return container;
        container = new JsonObject();
        document[key] = container;
        return container;
    }

    /// <summary>
    /// Only a JSON string yields text; numbers, booleans and objects read as null and take the
    /// caller's fallback.
    /// </summary>
    private static string? ReadString(JsonObject record, string key) =>
        record[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// A dependency is either a bare service id (started, process probe, default timeout, keep
    /// running when the parent stops) or an object naming each of these.
    /// </summary>
    private static IReadOnlyList<DependencyEdge> ReadDependencies(JsonNode? node)
    {
        var edges = new List<DependencyEdge>();
        if (node is not JsonArray items)
            return edges;
        foreach (var item in items)
        {
            switch (item)
            {
                // A bare id such as "svc_a" becomes Started, ProcessStableForT, 30 seconds and
                // Keep.
                case JsonValue value when value.TryGetValue<string>(out var parentId):
                    edges.Add(new DependencyEdge(parentId, DependencyCondition.Started, ReadinessProbeKind.ProcessStableForT,
                        DefaultDependencyTimeout, OnParentStopAction.Keep));
                    break;
                // Object edges need a string service field; items without one, and other node
                // kinds, are dropped.
                case JsonObject edge when ReadString(edge, "service") is { } parent:
                    // timeoutSeconds accepts fractions, e.g. 2.5 gives 2.5 seconds; a missing or
                    // non-number value keeps the 30-second default.
                    edges.Add(new DependencyEdge(
                        parent,
                        ReadEnum(edge, "condition", DependencyCondition.Started),
                        ReadEnum(edge, "probe", ReadinessProbeKind.ProcessStableForT),
                        edge["timeoutSeconds"] is JsonValue seconds && seconds.TryGetValue<double>(out var s)
                            ? TimeSpan.FromSeconds(s)
                            : DefaultDependencyTimeout,
                        ReadEnum(edge, "onParentStop", OnParentStopAction.Keep)));
                    break;
            }
        }
        return edges;
    }

    /// <summary>
    /// Names match case-insensitively and an unknown or non-string value falls back; Enum.TryParse
    /// also accepts numeric text, so "1" parses.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(JsonObject record, string key, TEnum fallback) where TEnum : struct, Enum =>
        ReadString(record, key) is { } text && Enum.TryParse<TEnum>(text, ignoreCase: true, out var value) ? value : fallback;
}
