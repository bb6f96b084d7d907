namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// git-sync SV-contract rev 2: the on-disk store of durable per-scope compile
/// records — <c>.selravo/app/compiled-world/{branch}/{domain}.json</c>, file presence = present.
/// Survives restarts and commits. Branch names may contain "/" —
/// branch directories nest as real subdirectories.
/// </summary>
public interface ICompiledWorldRecordStore
{
    /// <summary>All persisted records (every branch, every domain).</summary>
    IReadOnlyList<CompiledWorldRecord> LoadAll();

    /// <summary>Write (or replace) a record at branch/domain.</summary>
    void Upsert(CompiledWorldRecord record);

    /// <summary>Delete the record at branch/domain. True when a file existed.</summary>
    bool Remove(string branch, string domain);
}
