/*
 * Immutable records: one for a received message's origin and type, one for an instance's licence
 * change.
 */
namespace Selravo.Pulse.App;

public sealed record UiMessageReceived(string Id, DateTime ReceivedAt, string Product, string Component, string Instance, string Version, string Type);
public sealed record UiLicenseChanged(string InstanceId, InstanceLicenseRow License);
