namespace Selravo.Explorer.Plugins;

/// <summary>
/// Holds the composed service provider for components that are registered before the
/// provider exists; it is bound once composition is complete.
/// </summary>
internal sealed class DeferredServiceProvider
{
    /// <summary>
    /// Set once after composition; Bind can be called again and simply replaces it.
    /// </summary>
    private IServiceProvider? _provider;

    /// <summary>
    /// Binds the composed provider.
    /// </summary>
    public void Bind(IServiceProvider provider) => _provider = provider;

    /// <summary>
    /// The composed provider. Reaching this before <see cref="Bind"/> ran throws.
    /// </summary>
    public IServiceProvider Current => _provider
        ?? throw new InvalidOperationException(
            "The service provider has not been bound yet. Something reached for it during " +
            "composition; only the plugin reload hooks may use it, and those run after " +
            "Program.cs binds it.");
}
