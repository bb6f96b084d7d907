using Microsoft.AspNetCore.Http;

namespace Selravo.Core.Host.Plugins;

/// <summary>
/// Read only access to app plugin metadata, looked up by resource type name.
///
/// Each member takes the cancellation token it forwards.
/// </summary>
public interface IAppPluginCatalog
{
    /// <summary>Every available plugin type.</summary>
    Task<IReadOnlyList<AppPluginInfo>> ListAsync(CancellationToken ct);

    /// <summary>The settings a type accepts, as JSON</summary>
    Task<string> GetSchemaAsync(string typeName, CancellationToken ct);

    /// <summary>What an absent value materialises to</summary>
    Task<string> GetDefaultsAsync(string typeName, CancellationToken ct);

    /// <summary>One example for a type, by its id</summary>
    Task<string> GetExampleAsync(string typeName, string exampleId, CancellationToken ct);

    /// <summary>
    /// Validates <paramref name="body"/> for <paramref name="typeName"/>.
    /// </summary>
    Task<IResult> TestAsync(string typeName, AppPluginTestRequest body, CancellationToken ct);
}
