using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;

namespace Selravo.Pulse.IdentityProvider.Sdk;

/// <summary>
///     Represents the base settings for an identity provider. This contains all the meta details required for a client
///     to configure the framework but does not offer the much more complex actual implementation details.
/// </summary>
public abstract class IdentityProviderSettings<TPlugin, TConfig, TOptions>
    where TPlugin : class, IIdentityProviderPlugin<TPlugin, TConfig, TOptions>
    where TConfig : IdentityProviderSettings<TPlugin, TConfig, TOptions>
    where TOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// Static fields in a generic type are per closed construction, so each plugin type gets its
    /// own cached name, computed once.
    /// </summary>
    private static readonly string _type;

    static IdentityProviderSettings()
    {
        var type = typeof(TPlugin);
        // FullName is null for some constructed or generic-parameter types, so fall back to the
        // short Name to keep Type non-null.
        _type = type.FullName ?? type.Name;
    }
    
    /// <summary>
    /// Gets the full class name (in namespace.Class format) of the plugin that runs this configured provider.
    /// </summary>
    public string Type
        => _type;

    /// <summary>
    ///     More human friendly display name of this provider. Can be used by various systems to identify the 
    ///     specific provider in the UI.
    /// </summary>
    public string DisplayName { get; set; } = null!;
    
    /// <summary>
    ///     The technical scheme name for this scheme register
    /// </summary>
    public string Scheme { get; set; } = null!;
    
    /// <summary>
    ///     A link to a logo (assume SVG) to be used for this provider
    /// </summary>
    public string LogoUri { get; set; } = null!;

    /// <summary>
    /// Authentication options for this scheme, typed to the plugin's own options class.
    /// </summary>
    public TOptions Options { get; set; } = null!;
}

/// <summary>
/// Self-referencing generics tie plugin, settings and options together, so the static abstract
/// method can be called through TPlugin without an instance.
/// </summary>
public interface IIdentityProviderPlugin<TPlugin, TConfig, TOptions>
    where TPlugin : class, IIdentityProviderPlugin<TPlugin, TConfig, TOptions>
    where TConfig : IdentityProviderSettings<TPlugin, TConfig, TOptions>
    where TOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// Defines a new "scheme" instance on the underlying authentication builder for the configuration
    /// and options provided.
    /// </summary>
    static abstract AuthenticationBuilder AddExternalIdentityProvider(
        AuthenticationBuilder services,
        TConfig configuration,
        IConfiguration options);
}
