namespace Selravo.Core.Licensing;

/// <summary>
/// An optimistic lifecycle event piggybacked on a check-in - the sole carrier of pre-creation events; no separate events endpoint.
/// Plain strings at the SDK/server seam; agnostic to source/dispatch-target (producer concern).
/// </summary>
/// <param name="Component">The producing component's name.</param>
/// <param name="Serial">The producing instance's serial.</param>
/// <param name="Version">The producing instance's version.</param>
/// <param name="EventName">The event name (e.g. <c>SYSTEM_START</c>).</param>
/// <param name="Properties">Flat string-to-string properties; must never carry a credential.</param>
public readonly record struct InstanceLifecycleEvent(
    string Component,
    string Serial,
    string Version,
    string EventName,
    IReadOnlyDictionary<string, string> Properties);
