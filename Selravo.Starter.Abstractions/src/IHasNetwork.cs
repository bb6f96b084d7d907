namespace Selravo.Starter;

/// <summary>
/// A service config that carries web listener settings.
/// </summary>
public interface IHasNetwork
{
    KestrelConfig Kestrel { get; }
}
