using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.PulseIdentity;

/// <summary>
/// What a refused identity-carrying request is put in the body of (HTTP): a single stable
/// machine-readable reason. A refused hub upgrade carries the same reason string on its close frame
/// (<see cref="PulseIdentityContract.FormatHubRefusal"/>).
/// </summary>
/// <param name="Reason">One of the <see cref="PulseIdentityRefusalReasons"/> values.</param>
public readonly record struct PulseIdentityRefusalDto([property: JsonPropertyName("reason")] string Reason);
