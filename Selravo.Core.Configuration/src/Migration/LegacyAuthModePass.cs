/*
 * Rewrites legacy authentication blocks in a configuration document as one migration pass. A
 * selector delegate, made by one of the static factories or given by the caller, finds the auth
 * objects. Apply converts them in place through LegacyConnectionAuth and returns the same root
 * object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

public sealed class LegacyAuthModePass : IMigrationPass
{
    private readonly string _file;
    private readonly Func<JsonObject, IEnumerable<JsonObject>> _authBlocks;
    private readonly bool _pascalKeys;
    private readonly Func<JsonObject, string> _hostClientId;

    public LegacyAuthModePass(string file, Func<JsonObject, IEnumerable<JsonObject>> authBlocks, bool pascalKeys,
        Func<JsonObject, string> hostClientId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        _file = file;
        _authBlocks = authBlocks ?? throw new ArgumentNullException(nameof(authBlocks));
        _pascalKeys = pascalKeys;
        _hostClientId = hostClientId;
    }

    public JsonObject Apply(JsonObject root, IMigrationContext ctx)
    {
        // The selector's output is turned into a list, so it runs only once for both the legacy
        // check and the conversion loop.
        var blocks = _authBlocks(root).ToList();
        if (blocks.Count == 0 || !blocks.Any(LegacyConnectionAuth.HasLegacyFlags))
        {
            return root;
        }

        // The client id is resolved once per document; a delegate given to the constructor takes
        // precedence over the context value.
        var defaultClientId = _hostClientId is null ? ctx.HostClientId : _hostClientId(root);
        // Once any block has legacy flags, every selected block is passed to Convert, not only the
        // flagged ones.
        foreach (var auth in blocks)
        {
            LegacyConnectionAuth.Convert(auth, _pascalKeys, _file, defaultClientId);
        }

        return root;
    }

    public static Func<JsonObject, IEnumerable<JsonObject>> RecordAuthBlocks(string recordsProperty,
        params string[] types)
    {
        // An empty types list selects every record. Otherwise a record's "type" must be a JSON
        // string that matches one entry, ignoring case. OfType drops records that lack a
        // config.auth object.
        return root => ConfigRecords.In(root, recordsProperty)
            .Where(record =>
                types.Length == 0 ||
                record["type"] is JsonValue type &&
                type.GetValueKind() == JsonValueKind.String &&
                types.Contains(type.GetValue<string>(), StringComparer.OrdinalIgnoreCase))
            .Select(record => LegacyConnectionAuth.ObjectAt(LegacyConnectionAuth.ObjectAt(record, "config"), "auth"))
            .OfType<JsonObject>();
    }

    public static Func<JsonObject, IEnumerable<JsonObject>> BlockAt(params string[] path)
    {
        return root =>
        {
            // Walks one property per path entry. For example, BlockAt("server", "auth") yields
            // root.server.auth alone, or nothing when the walk ends at null.
            var node = root;
            foreach (var property in path)
            {
                node = LegacyConnectionAuth.ObjectAt(node, property);
            }

            return node is null ? Array.Empty<JsonObject>() : new[] { node };
        };
    }
}
