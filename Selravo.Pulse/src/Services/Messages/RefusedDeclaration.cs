namespace Selravo.Pulse.Services.Messages;

/// <summary>
/// One component declaration a consumer refused: the component's serial, its component name and
/// since when the refusal stands.
/// </summary>
public sealed record RefusedDeclaration(string Serial, string Component, DateTime SinceUtc);
