using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// The connection auth-mode fields of a settings document: every property of type
/// <see cref="ConnectionAuthMode"/> in a settings or details type, found by <see cref="PathsOf"/> as a path
/// of property names (e.g. <c>["Auth","Mode"]</c>). Keys are matched ignoring case, so a camel-cased request
/// body and a Pascal-cased settings file are read alike. A blank mode (absent, <c>null</c> or an empty string)
/// is untouched: it reads as <see cref="ConnectionAuthMode.Off"/> and a save carries the stored mode over it.
/// </summary>
public static class ConnectionAuthModeFields
{
    /// <summary>
    /// The mode a new connection is written with when its request gives none: the default the settings
    /// schemas declare for their Authentication field.
    /// </summary>
    private const ConnectionAuthMode CreateDefault = ConnectionAuthMode.Host;

    private static readonly ConcurrentDictionary<Type, IReadOnlyList<string[]>> Paths = new();

    /// <summary>
    /// The paths of every <see cref="ConnectionAuthMode"/> property of <paramref name="type"/>, at any depth of
    /// its nested object properties. Collections are not walked.
    /// </summary>
    public static IReadOnlyList<string[]> PathsOf(Type type) =>
        Paths.GetOrAdd(type, static t =>
        {
            var paths = new List<string[]>();
            Collect(t, [], [], paths);
            return paths;
        });

    private static void Collect(Type type, string[] prefix, HashSet<Type> chain, List<string[]> into)
    {
        // A type that holds itself (directly or further down) is walked once per chain.
        if (!chain.Add(type))
            return;

        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length > 0)
                continue;

            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (propertyType == typeof(ConnectionAuthMode))
                into.Add([.. prefix, property.Name]);
            else if (IsBlock(propertyType))
                Collect(propertyType, [.. prefix, property.Name], chain, into);
        }

        chain.Remove(type);
    }

    /// <summary>A nested settings object: a class of the product's own, not a string, a collection or a framework type.</summary>
    private static bool IsBlock(Type type) =>
        type.IsClass
        && type != typeof(string)
        && !typeof(IEnumerable).IsAssignableFrom(type)
        && type.Namespace?.StartsWith("System", StringComparison.Ordinal) != true
        && type.Namespace?.StartsWith("Microsoft", StringComparison.Ordinal) != true;

    /// <summary>
    /// Refuses a request whose body carries, at one of <paramref name="paths"/>, a mode that is not exactly
    /// <c>Off</c>, <c>Host</c> or <c>Custom</c> (ignoring case). A blank mode passes, as does a path the body
    /// does not reach. Only the first refused field is reported.
    /// </summary>
    public static ConnectionAuthModeRefusal? RefuseForRequest(JsonObject? body, IReadOnlyList<string[]> paths)
    {
        if (body == null)
            return null;

        foreach (var path in paths)
        {
            var spelled = new List<string>();
            if (BlockAt(body, path, spelled) is not { } block || FindKey(block, path[^1]) is not { } key)
                continue;

            var node = block[key];
            if (IsBlank(node) || (node is JsonValue value && value.GetValueKind() == JsonValueKind.String
                                  && IsModeName(value.GetValue<string>())))
                continue;

            spelled.Add(key);
            return new ConnectionAuthModeRefusal(
                $"The authentication mode {node!.ToJsonString()} is not one of Off, Host or Custom.",
                string.Join('.', spelled));
        }

        return null;
    }

    /// <summary>
    /// <see cref="RefuseForRequest"/> for a settings payload given as text: <c>{"Settings":{...}}</c>,
    /// <c>{"settings":{...}}</c> or the bare settings object. Text that is not JSON is left to the caller's own
    /// parsing and passes here.
    /// </summary>
    public static ConnectionAuthModeRefusal? RefuseSettingsForRequest(string? json, IReadOnlyList<string[]> paths)
    {
        if (json == null || paths.Count == 0)
            return null;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException)
        {
            return null;
        }

        return RefuseSettingsForRequest(root, paths);
    }

    /// <summary>
    /// <see cref="RefuseForRequest"/> for a parsed settings payload, in or out of its <c>Settings</c> envelope;
    /// the field is named inside the settings object.
    /// </summary>
    public static ConnectionAuthModeRefusal? RefuseSettingsForRequest(JsonNode? root, IReadOnlyList<string[]> paths)
    {
        var envelope = root as JsonObject;
        var settings = (envelope?["Settings"] ?? envelope?["settings"] ?? envelope) as JsonObject;
        return RefuseForRequest(settings, paths);
    }

    /// <summary>
    /// The reason the first mode at <paramref name="paths"/> cannot be read as a mode (by its name or its display
    /// label), or <c>null</c> when every present mode reads.
    /// </summary>
    public static string? Unreadable(JsonObject body, IReadOnlyList<string[]> paths)
    {
        foreach (var path in paths)
        {
            var spelled = new List<string>();
            if (BlockAt(body, path, spelled) is not { } block || FindKey(block, path[^1]) is not { } key)
                continue;

            var node = block[key];
            if (StoredConnectionAuthMode.TryParse(Text(node), out _))
                continue;

            spelled.Add(key);
            return $"the authentication mode {node!.ToJsonString()} at {string.Join('.', spelled)} names none of Off, Host or Custom";
        }

        return null;
    }

    /// <summary>
    /// Prepares a document for configuration binding: a mode that is not a JSON string (a number, a boolean, an
    /// object or an array) is replaced by its JSON text, so that it binds through the stored-mode parser as a
    /// mode outside the named ones instead of as an enum number or not at all. Mutates <paramref name="obj"/>.
    /// </summary>
    public static void MarkForBind(JsonObject obj, IReadOnlyList<string[]> paths)
    {
        foreach (var path in paths)
        {
            if (BlockAt(obj, path, null) is not { } block || FindKey(block, path[^1]) is not { } key)
                continue;

            var node = block[key];
            if (node is null || node is JsonValue value && value.GetValueKind() == JsonValueKind.String)
                continue;

            block[key] = node.ToJsonString();
        }
    }

    /// <summary>
    /// Logs, through <see cref="StoredConnectionAuthMode.Read(string?, string, string, ILogger?, Func{string?}?)"/>,
    /// every stored mode at <paramref name="paths"/> that names no mode. <paramref name="propagationLabel"/> is
    /// the place of <paramref name="json"/> in <paramref name="source"/>; the block's own path is added to it.
    /// </summary>
    public static void ReportUnreadable(JsonObject? json, IReadOnlyList<string[]> paths, string source,
        string propagationLabel, ILogger? logger)
    {
        if (json == null)
            return;

        foreach (var path in paths)
        {
            var spelled = new List<string>();
            if (BlockAt(json, path, spelled) is not { } block || FindKey(block, path[^1]) is not { } key)
                continue;

            var label = string.Join(':', [propagationLabel, .. spelled]);
            StoredConnectionAuthMode.Read(Text(block[key]), source, label, logger);
        }
    }

    /// <summary>
    /// Shows each stored mode the way an API shows it (<see cref="StoredConnectionAuthMode.Shown"/>): its name
    /// when it reads as a mode, <c>null</c> when it names none. Mutates <paramref name="content"/>.
    /// </summary>
    public static void ShowStored(JsonObject content, IReadOnlyList<string[]> paths)
    {
        foreach (var path in paths)
        {
            if (BlockAt(content, path, null) is not { } block || FindKey(block, path[^1]) is not { } key)
                continue;

            var shown = StoredConnectionAuthMode.Shown(StoredConnectionAuthMode.Parse(Text(block[key])));
            block[key] = shown?.ToString();
        }
    }

    /// <summary>
    /// Carries each stored mode into an incoming document whose mode at that path is blank, so a save that
    /// leaves the mode untouched keeps the stored one. Mutates <paramref name="incoming"/>.
    /// </summary>
    public static void CarryStored(JsonObject incoming, JsonObject? stored, IReadOnlyList<string[]> paths)
    {
        if (stored == null)
            return;

        foreach (var path in paths)
        {
            if (BlockAt(incoming, path, null) is not { } block)
                continue;

            var key = FindKey(block, path[^1]);
            if (key != null && !IsBlank(block[key]))
                continue;

            if (BlockAt(stored, path, null) is not { } storedBlock || FindKey(storedBlock, path[^1]) is not { } storedKey)
                continue;

            block[key ?? storedKey] = storedBlock[storedKey]?.DeepClone();
        }
    }

    /// <summary>
    /// After a merged document went through its typed form, puts the stored value back wherever the merged mode
    /// no longer reads as a mode: such a value can only have come from the store, and is kept as the file spelt
    /// it. Mutates <paramref name="merged"/>.
    /// </summary>
    public static void KeepStored(JsonObject merged, JsonObject? stored, IReadOnlyList<string[]> paths)
    {
        if (stored == null)
            return;

        foreach (var path in paths)
        {
            if (BlockAt(merged, path, null) is not { } block)
                continue;

            var key = FindKey(block, path[^1]);
            if (key != null && StoredConnectionAuthMode.TryParse(Text(block[key]), out _))
                continue;

            if (BlockAt(stored, path, null) is not { } storedBlock || FindKey(storedBlock, path[^1]) is not { } storedKey)
                continue;

            block[key ?? storedKey] = storedBlock[storedKey]?.DeepClone();
        }
    }

    /// <summary>
    /// Gives a new connection the schemas' default mode (<c>Host</c>) wherever its document leaves the mode blank,
    /// creating the blocks on the way. Mutates <paramref name="obj"/>.
    /// </summary>
    public static void DefaultForCreate(JsonObject obj, IReadOnlyList<string[]> paths)
    {
        foreach (var path in paths)
        {
            var block = obj;
            foreach (var segment in path[..^1])
            {
                var key = FindKey(block, segment);
                if (key == null || block[key] == null)
                {
                    var created = new JsonObject();
                    block[key ?? segment] = created;
                    block = created;
                }
                else if (block[key] is JsonObject child)
                {
                    block = child;
                }
                else
                {
                    block = null;
                    break;
                }
            }

            if (block == null)
                continue;

            var modeKey = FindKey(block, path[^1]);
            if (modeKey == null || IsBlank(block[modeKey]))
                block[modeKey ?? path[^1]] = CreateDefault.ToString();
        }
    }

    /// <summary>Whether <paramref name="text"/> is exactly one of the mode names, ignoring case.</summary>
    private static bool IsModeName(string text) =>
        Enum.GetNames<ConnectionAuthMode>().Any(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase));

    /// <summary>Absent, JSON <c>null</c> or a blank string.</summary>
    private static bool IsBlank(JsonNode? node) =>
        node == null || node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            && string.IsNullOrWhiteSpace(value.GetValue<string>());

    /// <summary>A mode as text: a string as it is, any other node as its JSON.</summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : node?.ToJsonString();

    /// <summary>
    /// The object holding <paramref name="path"/>'s last element, or <c>null</c> where a segment is absent or is
    /// not an object. The keys as the document spells them are added to <paramref name="spelled"/>.
    /// </summary>
    private static JsonObject? BlockAt(JsonObject root, string[] path, List<string>? spelled)
    {
        var node = root;
        for (var i = 0; i < path.Length - 1; i++)
        {
            if (FindKey(node, path[i]) is not { } key || node[key] is not JsonObject child)
                return null;

            spelled?.Add(key);
            node = child;
        }

        return node;
    }

    /// <summary>The key as the document spells it, matched ignoring case.</summary>
    private static string? FindKey(JsonObject obj, string key)
    {
        foreach (var entry in obj)
        {
            if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                return entry.Key;
        }

        return null;
    }
}
