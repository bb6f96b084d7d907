namespace Selravo.Starter;

/// <summary>
/// Marks a service type's config class (the values stored for an instance in services.config).
/// </summary>
public interface IServiceConfig
{
}
