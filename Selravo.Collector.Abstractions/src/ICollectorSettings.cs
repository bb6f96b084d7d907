namespace Selravo.Collector.Abstractions;

/// <summary>
/// Marks a collector plug-in's settings class, the shape that its module deserializes and validates.
/// </summary>
public interface ICollectorSettings;
