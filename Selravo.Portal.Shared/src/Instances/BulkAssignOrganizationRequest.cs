/*
 * Request body for assigning a list of instance ids to one organization. starterOptionsId may be
 * left out of the JSON, in which case it binds as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Instances;

public sealed record BulkAssignOrganizationRequest(
  [property: JsonPropertyName("instanceIds")] IReadOnlyList<string> InstanceIds,
  [property: JsonPropertyName("organizationId")] string OrganizationId,
  [property: JsonPropertyName("starterOptionsId")] string? StarterOptionsId = null
);
