using System.Text.Json.Nodes;

using Selravo.Core.Configuration.Abstractions;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// A step run over a document after the host's steps — see
/// <see cref="SettingsDocument.RunnerFor(System.Collections.Generic.IReadOnlyList{IDocumentMigration},System.Func{string,System.Collections.Generic.IReadOnlyList{IMigrationPass}})"/>.
/// </summary>
public interface IMigrationPass
{
    /// <summary>Applies the pass, returning the (replaced or new) root.</summary>
    JsonObject Apply(JsonObject root, IMigrationContext ctx);
}

/// <summary>
/// Stamps the document to the shipped version — what a host's v0→v1 step does
/// once it has fixed the document up to the current shape.
/// </summary>
public sealed class StampPass(SemVer target) : IMigrationPass
{
    public JsonObject Apply(JsonObject root, IMigrationContext ctx)
    {
        // A zero target gives no shipped version to stamp to, so the document is returned
        // untouched.
        if (target == SemVer.Zero) return root;

        // Never stamp a document that is already ahead.
        if (VersionHeader.ReadDocumentVersion(root) < target)
            VersionHeader.WriteDocumentVersion(root, target);

        return root;
    }
}

/// <summary>
/// <b>Carries renamed plugin type names</b> through the migrator.
/// <para>
/// The legacy→current map is assembled from every loaded component's
/// <see cref="Abstractions.IPluginTypeHistory"/>. Both dereferences a renamed
/// plugin type carries travel here: its <c>type</c> value in records, and its
/// header entries (<c>schemas.&lt;oldName&gt;</c> → <c>schemas.&lt;newName&gt;</c>)
/// — otherwise a store that predates the rename would carry an orphan entry.
/// A historical name declared by more than one plugin is rejected at assembly.
/// </para>
/// </summary>
public sealed class TypeNormalizePass : IMigrationPass
{
    private readonly string _recordsProperty;
    private readonly string _typeProperty;
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, string> _legacyNameToCurrent;

    public TypeNormalizePass(
        string recordsProperty,
        System.Collections.Generic.IReadOnlyList<IPluginTypeHistory> histories,
        string typeProperty = "type")
    {
        _recordsProperty = recordsProperty;
        _typeProperty    = typeProperty;
        // Ordinal comparison, so a legacy name matches a record's type only with the exact same
        // casing.
        var map = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var history in histories)
            foreach (var legacy in history.LegacyTypes)
            {
                // The same plugin declaring a name twice just rewrites the same mapping. Only a
                // second, different owner is an error.
                if (map.TryGetValue(legacy.Name, out var owner) && owner != history.PluginType)
                    throw new System.InvalidOperationException(
                        $"Legacy type name '{legacy.Name}' is declared by more than one plugin " +
                        $"('{owner}' and '{history.PluginType}'). Historical names must be globally unique.");
                map[legacy.Name] = history.PluginType;
            }
        _legacyNameToCurrent = map;
    }

    public JsonObject Apply(JsonObject root, IMigrationContext ctx)
    {
        // With no renames declared, neither the records nor the schemas header are touched.
        if (_legacyNameToCurrent.Count == 0) return root;

        foreach (var record in ConfigRecords.In(root, _recordsProperty))
        {
            // A record with no type, or with a type not in the map, is left as it is.
            if (record[_typeProperty]?.GetValue<string>() is { } name
                && _legacyNameToCurrent.TryGetValue(name, out var current))
                record[_typeProperty] = current;
        }

        // Header entries move in the same pass as record types, so the header never names a type
        // the records no longer use.
        CarrySchemaEntries(root);
        return root;
    }

    /// <summary>
    /// Moves a renamed plugin type's header entry to its current name, so a
    /// store that predates the rename keeps no orphan entry under the old name.
    /// <para>
    /// Entries that disagree on the version of one current name are rejected:
    /// a type carries exactly one version per file, so there is no version the
    /// rename can be carried to.
    /// </para>
    /// </summary>
    private void CarrySchemaEntries(JsonObject root)
    {
        if (root["schemas"] is not JsonObject schemas) return;

        // Group the renamed types that this document stamps, by their current name.
        var byCurrent = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(
            System.StringComparer.Ordinal);
        foreach (var (from, to) in _legacyNameToCurrent)
        {
            // A name mapped to itself is no rename, so its entry stays where it is.
            if (from == to) continue;
            // Only old names the header actually stamps take part. The others leave nothing to
            // carry.
            if (schemas[from] is null) continue;
            if (!byCurrent.TryGetValue(to, out var olds)) byCurrent[to] = olds = [];
            olds.Add(from);
        }

        foreach (var (to, olds) in byCurrent)
        {
            // Sorting makes the entry list in the failure message read the same on every run,
            // whatever the dictionary order.
            olds.Sort(System.StringComparer.Ordinal);

            // The pre-migration versions stamped under every old name, plus any
            // entry the document already carries under the current name.
            var entries = olds
                .Select(name => (Name: name, Version: SemVer.FromJson(schemas[name])))
                .ToList();
            // An entry already under the current name must agree too, or the carried version would
            // overwrite it.
            if (schemas[to] is { } existing)
                entries.Add((to, SemVer.FromJson(existing)));

            var versions = entries.Select(entry => entry.Version).Distinct().ToList();
            // Example: 'A' = 1.0.0 and 'B' = 2.0.0, both renamed to 'C', stop the migration. Both
            // at 1.0.0 collapse to the single entry 'C' = 1.0.0.
            if (versions.Count > 1)
            {
                throw new System.InvalidOperationException(
                    $"Plugin type '{to}' is stored at more than one schema version in this " +
                    $"document's '{VersionHeader.SchemasKey}' header: " +
                    $"{string.Join(", ", entries.Select(entry => $"'{entry.Name}' = {entry.Version}"))}. " +
                    "A type carries exactly one version per file, so there is no version this rename " +
                    "can be carried to without either re-applying steps to the newer records or skipping " +
                    "steps the older ones still owe. Reconcile the header by hand.");
            }

            // Old entries are removed before the write, so the header keeps exactly one entry for
            // the type.
            foreach (var name in olds) schemas.Remove(name);
            VersionHeader.WriteSchemaVersion(root, to, versions[0]);
        }
    }
}
