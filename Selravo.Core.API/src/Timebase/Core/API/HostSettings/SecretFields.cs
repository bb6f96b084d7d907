using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Selravo.Core.Auth;
using Selravo.Core.UI.Enums;
using Selravo.Core.UI.Schema;

namespace Selravo.Core.API.HostSettings;

public static class SecretFields
{
    /// <summary>
    /// Builds the full secret set for a schema: the well-known keys, every Password field id at any
    /// depth, and the object ids whose subtree holds one. Ids are matched with the given comparer.
    /// </summary>
    public static SecretKeys KeysOf(PropertySchema schema, StringComparer comparer)
    {
        var keys = new SecretKeys(comparer);
        keys.UnionWith(HostSettingsEndpoints.WellKnownSecretKeys);
        AddSecretFieldIds(schema.Fields, keys);
        // Runs after the Password ids are added, so an object holding only a well-known key or a
        // Password field is still marked.
        AddObjectsHoldingASecret(schema.Fields, keys, keys.Objects);
        return keys;
    }

    /// <summary>
    /// Marks every Object field whose subtree holds a secret (anywhere inside, at any depth) in <paramref name="into"/>,
    /// and reports whether this subtree does. An Object that only wraps another holding Object qualifies, but nothing
    /// that holds no secret does.
    /// </summary>
    private static bool AddObjectsHoldingASecret(IEnumerable<PropertyMetadata>? fields,
        IReadOnlySet<string> secretKeys, HashSet<string> into)
    {
        if (fields == null)
            return false;

        var holdsSecret = false;
        foreach (var field in fields)
        {
            // A secret field ends the walk for that field; its own children are not inspected.
            if (field.Type == PropertyFieldType.Password || secretKeys.Contains(field.Id))
            {
                holdsSecret = true;
                continue;
            }

            // A secret inside a Collection's per-item schema counts as it does inside an object.
            AddObjectsHoldingASecret(field.ItemSchema?.Fields, secretKeys, into);

            if (field.Type == PropertyFieldType.Object && AddObjectsHoldingASecret(field.Fields, secretKeys, into))
            {
                into.Add(field.Id);
                holdsSecret = true;
            }
        }

        return holdsSecret;
    }

    /// <summary>
    /// The set of field ids declared as <see cref="PropertyFieldType.Password"/> at any depth in the
    /// schema: the secrets the schema itself names.
    /// </summary>
    internal static HashSet<string> SecretFieldIds(PropertySchema schema)
    {
        // Ordinal, unlike KeysOf, which takes the caller's comparer.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        AddSecretFieldIds(schema.Fields, ids);
        return ids;
    }

    private static void AddSecretFieldIds(IEnumerable<PropertyMetadata>? fields, HashSet<string> into)
    {
        if (fields == null)
            return;

        foreach (var field in fields)
        {
            if (field.Type == PropertyFieldType.Password)
                into.Add(field.Id);

            AddSecretFieldIds(field.Fields, into);
            // A secret inside a Collection's per-item schema redacts the same as one inside an object.
            AddSecretFieldIds(field.ItemSchema?.Fields, into);
        }
    }

    /// <summary>
    /// Replaces every value whose key names a secret with the empty string, at any depth — including
    /// objects nested inside a Collection's items. The shape and the non-secret values are left
    /// untouched. Mutates <paramref name="node"/> in place.
    /// </summary>
    public static void Redact(JsonNode? node, IReadOnlySet<string> secretKeys)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied first because assigning obj[key] while enumerating the
                // object would invalidate the enumerator.
                foreach (var key in obj.Select(kvp => kvp.Key).ToList())
                {
                    // Only scalars are blanked; a secret key holding an object or array is walked
                    // instead, so its shape survives.
                    if (secretKeys.Contains(key) && obj[key] is JsonValue)
                        obj[key] = string.Empty;
                    else
                        Redact(obj[key], secretKeys);
                }

                break;
            case JsonArray arr:
                foreach (var item in arr)
                    Redact(item, secretKeys);
                break;
        }
    }

    /// <summary>
    /// Carries stored secrets into an incoming document, anywhere in its tree. Objects known to hold a secret that the
    /// incoming document omits are copied from the stored one, and nested objects are walked for their own secrets.
    /// Mutates <paramref name="incoming"/> in place.
    /// </summary>
    public static void CarryStored(JsonObject incoming, JsonObject? stored, IReadOnlySet<string> secretKeys)
    {
        // A plain IReadOnlySet gives no comparer, so matching falls back to ordinal.
        var comparer = (secretKeys as HashSet<string>)?.Comparer ?? StringComparer.Ordinal;

        if (stored != null && secretKeys is SecretKeys typed && typed.Objects.Count > 0)
        {
            // A stored object holding a secret that the incoming document leaves out is kept as stored.
            foreach (var (key, storedNode) in stored)
            {
                // Restores a whole omitted object before the scalar pass, so the scalar and
                // descent passes below then see the stored secrets inside it.
                if (storedNode is JsonObject && typed.Objects.Contains(key) && FindKey(incoming, key, comparer) == null)
                    incoming[key] = storedNode.DeepClone();
            }
        }

        foreach (var key in secretKeys)
        {
            var incomingKey = FindKey(incoming, key, comparer);
            var storedKey = stored == null ? null : FindKey(stored, key, comparer);
            if (incomingKey == null && storedKey == null)
                continue;

            // Only scalar values are resolved here; objects and arrays are left as they are.
            var incomingNode = incomingKey == null ? null : incoming[incomingKey];
            var storedNode = storedKey == null ? null : stored![storedKey];
            // A secret key holding a structure on either side is left alone rather than merged as
            // text.
            if (incomingNode is JsonObject or JsonArray || storedNode is JsonObject or JsonArray)
                continue;

            var update = SecretUpdate.From(incomingKey != null, incomingNode);
            var resolved = update.Apply((storedNode as JsonValue)?.ToString());
            if (incomingKey != null)
            {
                // A null result means the secret is dropped, so the key is removed instead of
                // being written as JSON null.
                if (resolved == null)
                    incoming.Remove(incomingKey);
                else
                    incoming[incomingKey] = resolved;
            }
            else if (resolved != null)
            {
                // The incoming document lacks the key, so the stored key's own casing is used.
                incoming[storedKey!] = resolved;
            }
        }

        // Objects and the objects inside arrays are descended, under any key that is not itself a secret.
        foreach (var (key, node) in incoming.ToList())
        {
            // Secret-keyed objects were settled above and are not walked again.
            if (node is not (JsonObject or JsonArray) || secretKeys.Contains(key))
                continue;

            var storedKey = stored == null ? null : FindKey(stored, key, comparer);
            if (node is JsonArray items)
            {
                // Array items are matched to the stored items by position, and only while the
                // item count is unchanged, so an added or removed item never takes another's secret.
                var storedItems = storedKey == null ? null : stored![storedKey] as JsonArray;
                if (storedItems != null && storedItems.Count != items.Count)
                    storedItems = null;
                for (var i = 0; i < items.Count; i++)
                {
                    if (items[i] is JsonObject item)
                        CarryStored(item,
                            storedItems != null && i < storedItems.Count ? storedItems[i] as JsonObject : null,
                            secretKeys);
                }

                continue;
            }

            var child = (JsonObject)node;
            // A stored value that is not an object gives null, so the child walk then only sees
            // incoming values.
            CarryStored(child, storedKey == null ? null : stored![storedKey] as JsonObject, secretKeys);
        }
    }

    /// <summary>
    /// Refuses an update that moves a mode's identity provider while the stored connection holds a client secret,
    /// so that the stored secret is not reused with a different provider.
    /// </summary>
    public static MovedIdentityProviderRefusal? RefuseForMovedIdentityProvider(JsonObject incoming,
        JsonObject? stored, IReadOnlyList<string[]> modePaths)
    {
        if (stored == null)
            return null;

        // Only the first refusing path is reported.
        foreach (var path in modePaths)
        {
            // Both documents have to reach the block.
            var storedBlock = BlockAt(stored, path);
            var incomingBlock = BlockAt(incoming, path);
            if (storedBlock == null || incomingBlock == null)
            {
                continue;
            }

            var modeKey = path[^1];
            var incomingModeKey = FindKey(incomingBlock, modeKey, StringComparer.OrdinalIgnoreCase);
            var modeNode = incomingModeKey == null ? null : incomingBlock[incomingModeKey];
            // A mode missing from the incoming block falls back to the stored mode, so leaving the
            // mode out does not skip the check.
            modeNode ??= FindKey(storedBlock, modeKey, StringComparer.OrdinalIgnoreCase) is { } storedKey
                ? storedBlock[storedKey]
                : null;
            // An unparsable or non-scalar mode skips this path rather than refusing.
            if (modeNode is not JsonValue { } modeValue ||
                !StoredConnectionAuthMode.TryParse(modeValue.ToString(), out var mode))
            {
                continue;
            }

            var incomingClientSecret = FindKey(incomingBlock, "ClientSecret",
                StringComparer.OrdinalIgnoreCase);
            var update = SecretUpdate.From(incomingClientSecret != null,
                incomingClientSecret == null ? null : incomingBlock[incomingClientSecret]);
            var storedClientSecretKey = FindKey(storedBlock, "ClientSecret",
                StringComparer.OrdinalIgnoreCase);
            var storedClientSecret = storedClientSecretKey != null
                ? storedBlock[storedClientSecretKey] as JsonValue
                : null;

            var message = update.RefuseForMovedIdentityProvider(mode, storedClientSecret?.ToString(),
                IdentityProviderAddress.From(ObjectAt(storedBlock, "IdP")),
                IdentityProviderAddress.From(ObjectAt(incomingBlock, "IdP")));
            if (message != null)
            {
                // The field is the mode path with its last segment swapped, e.g. ["Auth","Mode"]
                // gives "Auth.ClientSecret".
                return new MovedIdentityProviderRefusal(message,
                    string.Join('.', [.. path[..^1], "ClientSecret"]));
            }
        }

        return null;
    }

    /// <summary>
    /// The object holding <paramref name="path"/>'s last element, or <c>null</c> where a segment is absent or
    /// is not an object.
    /// </summary>
    private static JsonObject? BlockAt(JsonObject root, string[] path)
    {
        var node = root;
        // Stops before the last segment: that one is the key looked up inside the returned block.
        for (var i = 0; i < path.Length - 1; i++)
        {
            if (ObjectAt(node, path[i]) is not { } child)
            {
                return null;
            }

            node = child;
        }

        return node;
    }

    private static JsonObject? ObjectAt(JsonObject obj, string key) =>
        FindKey(obj, key, StringComparer.OrdinalIgnoreCase) is { } found ? obj[found] as JsonObject : null;

    /// <summary>
    /// Returns the key as it is spelt in the document so later indexing hits the same entry under a
    /// case-insensitive match.
    /// </summary>
    private static string? FindKey(JsonObject obj, string key, IEqualityComparer<string> comparer)
    {
        foreach (var entry in obj)
        {
            if (comparer.Equals(entry.Key, key))
            {
                return entry.Key;
            }
        }

        return null;
    }
}

/// <summary>
/// An update refused because it moves the mode's identity provider while the stored connection holds a client secret.
/// </summary>
public sealed record MovedIdentityProviderRefusal(string Message, string Field);
