namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Durable record of one (branch, domain) compile: persists the metadata
/// the per-world memory store can't outlive a restart with. Plain POCO so
/// <see cref="CompiledWorldRecordStore"/> can serialize it via System.Text.Json.
/// </summary>
/// <remarks>
/// Keyed on (<see cref="Branch"/>, <see cref="Domain"/>) only — the same key
/// the cache store uses. Git history is the snapshot dimension; the latest
/// record per (branch, domain) wins.
/// </remarks>
/// <param name="Branch">Git ref name; matches <see cref="CachedWorld.Branch"/>.</param>
/// <param name="Domain">Ontology domain name.</param>
/// <param name="CompiledAtSha">Git commit SHA the compile read at; empty for ambient-sourced compiles.</param>
/// <param name="CompiledAt">UTC timestamp at which the compile finished.</param>
public sealed record CompiledWorldRecord(
    string Branch,
    string Domain,
    string CompiledAtSha,
    DateTime CompiledAt);
