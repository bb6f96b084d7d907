/*
 * Request body for inactivating several licenses in one call. A single note travels alongside the
 * whole id list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Licenses;

public sealed record BulkInactivateLicensesRequest(
  [property: JsonPropertyName("licenseIds")] IReadOnlyList<string> LicenseIds,
  [property: JsonPropertyName("note")] string Note
);
