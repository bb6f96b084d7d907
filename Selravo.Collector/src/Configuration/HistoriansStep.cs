namespace Selravo.Collector.Configuration;

using System.Linq;

using System.Text.Json.Nodes;

using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

/// <summary>
/// The collector host's historian-file migration step (see <c>docs/spec/ConfigurationIdMigrationSpec.md</c>).
/// v0 kept historian connections as a flat map under the root <c>"Historians"</c> property;
/// the migrated document nests them under a <c>historians</c> records object keyed by a minted id,
/// each record <c>{ "name", "config": {...} }</c>.
/// </summary>
/// <remarks>
/// <para>
/// Record ids are minted here (surrogate-id rule 1), in iteration order of the v0 map with a
/// uniqueness guard. The v0 map key becomes the record <c>name</c>; the connection object becomes
/// the record <c>config</c>, with the <c>Host</c>/<c>Port</c>/<c>UseTls</c> axes lifted to their
/// canonical spelling, the v0 <c>Auth</c> block replaced by the canonical <c>auth</c> shape
/// (<c>{ "mode", "clientId"?, "clientSecret"?, "idP"?, ... }</c>), and every other property copied
/// verbatim. An auth block equal to the host's own is collapsed by <see cref="SameAsHostAuth"/>.
/// </para>
/// <para>
/// Every v0 name is reported to <see cref="IMigrationContext.RecordRemap"/> with its new id so the
/// collectors' historian references can be remapped.
/// </para>
/// </remarks>
internal sealed class HistoriansStep : IDocumentMigration
{
    private const string LegacyRecordsProperty = "Historians";
    private const string LegacyAuthProperty = "Auth";

    // The scalar axes, v0 spelling to canonical spelling, lifted verbatim.
    private static readonly (string V0Property, string V1Property)[] ScalarAxes =
    {
        ("Host", "host"),
        ("Port", "port"),
        ("UseTls", "useTls"),
    };

    private readonly Func<string> _historianIdFactory;

    public HistoriansStep()
        : this(HistorianId.New)
    {
    }

    /// <summary>The seam the tests use to inject deterministic minting (recorded mint sequences).</summary>
    public HistoriansStep(Func<string> historianIdFactory) =>
        _historianIdFactory = historianIdFactory;

    public string TargetConfigFile => HistoriansConfigSchemas.ConfigFile;

    public SemVer Version => new(2, 0, 0);

    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // The legacy map key is matched ignoring case, so "historians" or "HISTORIANS" are found
        // too; the first match wins.
        JsonNode? v0Records = CaseInsensitive(root, LegacyRecordsProperty);

        // Idempotency guard: a map already carrying v1 record markers (`name` beside a `config`
        // object) was wrongly migrated - its records would be misread as v0 connections,
        // re-minting ids and orphaning every collector's reference; refusing beats silently
        // iterating the markers.
        if (v0Records is JsonObject v0 && LooksAlreadyMigrated(v0))
        {
            throw new InvalidOperationException(
                "historians.config v0→v1 invoked on data whose records already carry 'name' beside a 'config' object - "
                + "refusing to re-migrate (would regenerate ids and orphan every collector's reference). "
                + "The version header was likely lost.");
        }

        JsonObject records = [];
        var idsInUse = new HashSet<string>(StringComparer.Ordinal);

        if (v0Records is JsonObject map)
        {
            // Ids are minted in the map's iteration order, so an injected recorded sequence maps
            // to records deterministically.
            foreach (var (idpName, connection) in map)
            {
                // Non-object entries (null, strings, arrays) are dropped without an id or a remap,
                // so collectors naming them keep an unresolved reference.
                if (connection is not JsonObject { } historian)
                {
                    continue;
                }

                // The shared set makes each minted id unique within this document even when the
                // injected factory repeats a value.
                var newId = HistorianId.MintUnique(idsInUse, _historianIdFactory);
                records[newId] = new JsonObject
                {
                    ["name"] = idpName,
                    ["config"] = LiftPayload(historian, newId, ctx.HostClientId),
                };
                // The remap is keyed by the v0 name, which is also kept as the record name, so
                // collectors referencing that name can be pointed at the new id.
                ctx.RecordRemap(HistoriansConfigSchemas.ConfigFile, idpName, newId);
            }
        }

        // Only the version and records survive; any other v0 root property is not carried into the
        // new document.
        return new JsonObject
        {
            ["version"] = "2.0.0",
            [HistoriansConfigSchemas.RecordsProperty] = records,
        };
    }

    /// <summary>True when any record of the v0 map already carries v1 markers (object config + name).</summary>
    private static bool LooksAlreadyMigrated(JsonObject records) =>
        records.Any(entry => entry.Value is JsonObject m
                             && CaseInsensitive(m, "config") is JsonObject
                             && CaseInsensitive(m, "name") is not null);

    private static JsonNode? CaseInsensitive(JsonObject node, string name) =>
        node.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Builds the record's <c>config</c> from a v0 connection object: the scalar axes under their
    /// canonical names, the v0 <c>Auth</c> block lifted into the canonical <c>auth</c> shape (an
    /// empty block when absent), and every remaining property copied verbatim.
    /// </summary>
    private static JsonObject LiftPayload(JsonObject record, string id, string? hostClientId)
    {
        JsonObject payload = [];
        // Consumed names are stored as the record's own spelling, so the verbatim copy below skips
        // "HOST" as well as "Host".
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (v0Scalar, v1Scalar) in ScalarAxes)
        {
            var value = Consume(record, v0Scalar, consumed);
            if (value is not null)
            {
                // v0 host/port/useTls spellings lift into the canonical config shape as-is.
                payload[v1Scalar] = value.DeepClone();
            }
        }

        // A missing or non-object Auth still produces an auth block, so every record always has
        // one with a mode.
        payload["auth"] = Consume(record, LegacyAuthProperty, consumed) is JsonObject auth
            ? LiftAuth(auth, id, hostClientId)
            : LiftAuth([], id, hostClientId);

        // Remaining properties are copied after the lifted ones; a leftover key equal to a
        // canonical name such as "auth" would overwrite it.
        foreach (var (name, value) in record)
        {
            if (!consumed.Contains(name))
            {
                payload[name] = value?.DeepClone();
            }
        }

        return payload;
    }

    private static JsonObject LiftAuth(JsonObject auth, string id, string? hostClientId)
    {
        JsonObject lifted = [];
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The v0 mode resolves to the connection auth mode, written as its enum name.
        lifted["mode"] = LegacyConnectionAuth.ModeFor(auth, HistoriansConfigSchemas.ConfigFile,
            $"{HistoriansConfigSchemas.RecordsProperty}:{id}:{HistoriansConfigSchemas.ConfigProperty}:auth",
            "mode").ToString();
        // Enabled and Override are only marked consumed so they are not copied verbatim; their
        // meaning is carried by the resolved mode.
        Consume(auth, "Enabled", consumed);
        Consume(auth, "Override", consumed);

        if (Consume(auth, "ClientId", consumed) is { } clientId)
        {
            lifted["clientId"] = clientId.DeepClone();
        }

        if (Consume(auth, "ClientSecret", consumed) is { } clientSecret)
        {
            lifted["clientSecret"] = clientSecret.DeepClone();
        }

        if (Consume(auth, "IdP", consumed) is JsonObject idp)
        {
            JsonObject liftedIdP = [];
            var idpConsumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (v0Scalar, v1Scalar) in ScalarAxes)
            {
                var value = Consume(idp, v0Scalar, idpConsumed);
                if (value is not null)
                {
                    liftedIdP[v1Scalar] = value.DeepClone();
                }
            }

            foreach (var (name, value) in idp)
            {
                if (!idpConsumed.Contains(name))
                {
                    liftedIdP[name] = value?.DeepClone();
                }
            }

            lifted["idP"] = liftedIdP;
        }

        foreach (var (name, value) in auth)
        {
            if (!consumed.Contains(name))
            {
                lifted[name] = value?.DeepClone();
            }
        }

        // Collapsing runs last, after every property is in place, so the comparison with the host
        // auth sees the complete block.
        SameAsHostAuth.Collapse(lifted, hostClientId);

        return lifted;
    }

    /// <summary>Finds the named property of the node (case-insensitively) and records its name as consumed.</summary>
    private static JsonNode? Consume(JsonObject node, string name, ISet<string> consumed)
    {
        var match = node.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase));
        // A missing property leaves the default pair with a null key, which is how absence is told
        // apart from a present null value.
        if (match.Key is not { } key)
        {
            return null;
        }

        consumed.Add(key);
        return match.Value;
    }
}
