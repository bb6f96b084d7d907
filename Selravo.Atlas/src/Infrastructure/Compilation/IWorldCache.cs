namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Per-scope compiled-world cache (model-foundation-plan §4.6): a domain's
/// and a library's compiled graph, keyed branch + domain.
/// </summary>
public interface IWorldCache
{
    /// <summary>The cached world for branch+domain, or null.</summary>
    CachedWorld? Get(string branch, string domain);

    /// <summary>Store a compiled world for its branch+domain, replacing any prior entry.</summary>
    void Store(CachedWorld cached);

    /// <summary>Remove one branch+domain's world. True when an entry existed.</summary>
    bool Invalidate(string branch, string domain);

    /// <summary>Remove every cached domain on a branch; returns the keys dropped.</summary>
    IReadOnlyList<string> InvalidateBranch(string branch);

    /// <summary>All live entries across branches, for admin introspection.</summary>
    IReadOnlyList<(string Branch, string Domain, DateTime CompiledAt)> List();
}
