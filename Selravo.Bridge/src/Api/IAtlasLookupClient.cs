/*
 * Declares a read-only lookup over worlds, types, instances and properties. Every call except the
 * world listing is scoped by a branch and domain pair, and all calls are asynchronous and take a
 * cancellation token.
 */
namespace Selravo.Bridge.Api;

[Flags]
public enum AtlasLookupTypeKinds
{
    Entity = 1,
    Relationship = 2,
    Enum = 4,
    /// <summary>
    /// Default is the bitwise union of Entity and Relationship (1 | 2 = 3), so Enum types are left
    /// out unless 4 is added.
    /// </summary>
    Default = 3,
}

public interface IAtlasLookupClient
{
    Task<IReadOnlyList<AtlasLookupWorld>> ListWorldsAsync(CancellationToken ct);

    Task<IReadOnlyList<AtlasLookupType>> ListTypesAsync(
        string branch, string domain, AtlasLookupTypeKinds kinds, CancellationToken ct);

    Task<AtlasLookupInstancesResult> ListInstancesAsync(
        string branch, string domain, string typeUri, CancellationToken ct);

    Task<AtlasLookupInstance?> GetInstanceAsync(
        string branch, string domain, string instanceUri, CancellationToken ct);

    Task<IReadOnlyList<AtlasLookupProperty>> ListPropertiesAsync(
        string branch, string domain, string typeUri, CancellationToken ct);

    Task<AtlasLookupInstance?> GetInstanceByIdAsync(
        string branch, string domain, string instanceUri, CancellationToken ct);

    Task<IReadOnlyList<AtlasLookupProperty>> ListAllPropertiesAsync(
        string branch, string domain, CancellationToken ct);
}
