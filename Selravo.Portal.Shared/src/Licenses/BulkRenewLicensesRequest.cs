using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Licenses;

using System.Text.Json.Serialization;
using Selravo.Portal.Shared.Logs;

/// <summary>Request body for bulk-renewing multiple licenses.</summary>
public sealed record BulkRenewLicensesRequest(
    [property: JsonPropertyName("licenseIds")] IReadOnlyList<string> LicenseIds,
    [property: JsonPropertyName("note")]       string? Note = null);
