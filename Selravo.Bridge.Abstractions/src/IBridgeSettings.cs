namespace Selravo.Bridge.Abstractions;

/// <summary>
/// Marks a bridge plug-in's settings class, the shape its module binds from the instance's
/// configuration section and the host generates the instance's settings schema from.
/// </summary>
public interface IBridgeSettings;
