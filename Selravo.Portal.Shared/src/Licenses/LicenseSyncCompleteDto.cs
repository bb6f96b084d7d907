/*
 * Names an instance and an array of license ids, serialized as iid and ids.
 */
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Licenses;

public readonly record struct LicenseSyncCompleteDto(
    [property: JsonPropertyName("iid")] string InstanceId,
    [property: JsonPropertyName("ids")] string[] LicenseIds
);
