namespace Selravo.Pulse.App;

/// <summary>
/// One component the portal refused, as read from the portal connector,
/// before it is projected into the Overview's <see cref="RefusedComponent"/>.
/// </summary>
public sealed record RefusedComponentReading(
    string Serial,
    string Component,
    string? MirroredLabel,
    int MirroredInstanceType,
    DateTime Since);
