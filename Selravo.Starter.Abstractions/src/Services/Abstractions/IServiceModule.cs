namespace Selravo.Starter.Services.Abstractions;

/// <summary>
/// A service type the Starter can supervise: its registry key, display name, config class and
/// where its executable lives.
/// </summary>
public interface IServiceModule
{
    /// <summary>Registry key stored as <c>type</c> in services.config, e.g. "Selravo.Historian".</summary>
    string TypeName { get; }

    string DisplayName { get; }

    /// <summary>The <see cref="IServiceConfig"/> class whose values a service instance carries.</summary>
    Type ConfigType { get; }

    /// <summary>Where the service executable is found; null when the module has nothing to launch.</summary>
    LaunchDescriptor? Launch { get; }

    /// <summary>How the instance's config reaches the child process.</summary>
    ServiceConfigTransport ConfigTransport => ServiceConfigTransport.PerProperty;
}
