using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

// The visual abstraction is shared-layer so model/visual references know
// visuals generically; the concrete TrendVisual lives beside it.
public interface IVisual
{
    string Name { get; }
    string FolderId { get; }
    /// <summary>
    /// Discriminator for the concrete visual; TrendVisual returns "Trends" and never serializes it.
    /// </summary>
    string VisualType { get; }
}
