namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// A PI Digital State as reported by PI Web API in place of a value. <see cref="IsSystem"/>
/// marks the system states PI reserves for itself.
/// </summary>
public sealed record PiDigitalState(string Name, bool IsSystem);
