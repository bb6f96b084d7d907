/*
 * Holds a namespace's URI and display name, both defaulting to empty strings.
 */
namespace Selravo.Historian.I3X.DTOs;

/// <summary>Namespace metadata model.</summary>
public record I3xNamespace
{
    public string Uri { get; init; } = "";
    public string DisplayName { get; init; } = "";
}
