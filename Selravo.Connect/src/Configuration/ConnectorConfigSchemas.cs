using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Connect.Configuration;

/// <summary>
/// The schema identity of connector.config's plugin records: records keyed under <c>connectors</c>,
/// discriminated on their <c>type</c> string, with the per-type versions in the <c>schemas</c> header.
/// </summary>
internal static class ConnectorConfigSchemas
{
    /// <summary>The connector.config schema axis.</summary>
    public static readonly SchemaAxis Axis = new("connector.config", new[] { "connectors" }, "type");

    public static Func<string, SemVer> CurrentVersionResolver(IEnumerable<IPluginSchemaMigrations> chains) =>
        Axis.CurrentVersionResolver(chains);

    public static IReadOnlyList<string> TypesPresent(JsonObject root) => Axis.TypesPresent(root);

    public static void Restamp(JsonObject root, IReadOnlyCollection<string> typesBefore, Func<string, SemVer> currentVersionForType) =>
        Axis.Restamp(root, typesBefore, currentVersionForType);
}
