using Microsoft.Extensions.Logging;

namespace Selravo.Core.Domain.Storage;

/// <summary>
/// Provides a base type for configuring storage providers.
/// </summary>
/// <remarks>
/// Implement this type to supply common dependencies across all storage
/// implementations, such as logging infrastructure.
/// All properties are required to enforce consistent configuration.
/// </remarks>
public abstract class StorageOptions
{
    /// <summary>
    /// Gets or sets the logger used by storage operations.
    /// </summary>
    public required ILogger Logger { get; set; }
}
