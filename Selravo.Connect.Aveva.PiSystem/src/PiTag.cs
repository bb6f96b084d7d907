namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Summary of a PI point.
/// </summary>
public sealed record PiTag(
    string WebId,
    string Path,
    string Name,
    string Description,
    string EngineeringUnits);
