using Selravo.Atlas.Application.Git;

namespace Selravo.Atlas.Infrastructure.Commissioning;

/// <summary>
/// Catalog of the Examples content tree.
/// </summary>
public interface IExampleCatalog
{
    string ExamplesPath { get; }

    /// <summary>
    /// Hidden examples are left out unless includeHidden is set.
    /// </summary>
    IReadOnlyList<ExampleDescriptor> Discover(bool includeHidden = false);

    /// <summary>
    /// Looks up a single example by name.
    /// </summary>
    ExampleDescriptor Find(string name);

    /// <summary>
    /// Maps an example name to its library file path inside the Examples tree.
    /// </summary>
    string ResolveLibraryFile(string name);
}
