/*
 * A plugin type is named by TypeName; every descriptive property defaults to null.
 */
namespace Selravo.Core.Plugins.Abstractions;
public interface IPluginModule
{
    string TypeName { get; }

    string? DisplayName => null;
    string? Description => null;
    string? Category => null;
    string? DocsUrl => null;
}
