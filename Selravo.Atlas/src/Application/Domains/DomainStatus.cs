namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Load state of one domain: where it lives, whether it is the loaded domain and, when it is, its
/// node-type count, unsaved changes and last save time.
/// </summary>
public sealed record DomainStatus(
    string DomainName,
    string Path,
    bool IsLoaded,
    int? NodeTypeCount,
    bool IsDirty,
    DateTime? LastSavedAt);
