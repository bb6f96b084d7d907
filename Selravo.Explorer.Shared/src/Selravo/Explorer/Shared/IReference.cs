using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

// Unified reference presentation contract. All carry their type
// discriminator and id explicitly.
public interface IReference
{
    /// <summary>
    /// Type and Id together identify the target; Id alone may not be unique.
    /// </summary>
    string Type { get; }
    string Id { get; }
}
