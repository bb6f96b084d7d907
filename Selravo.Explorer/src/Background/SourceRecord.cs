/*
 * Describes one desired source: id, name, plugin type, enabled flag and config hash.
 */
namespace Selravo.Explorer.Background;

internal sealed record SourceRecord(string Id, string Name, string Type, bool Enabled, string ConfigHash = "");
