using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Organizations;

/// <summary>
/// Activity timeline entry for dashboard feed.
/// </summary>
[SwaggerSchema(Title = "Activity Entry")]
public readonly struct ActivityEntryDto
{
   /// <summary>When the activity occurred.</summary>
   [JsonPropertyName("ts")]
   public DateTime Timestamp { get; init; }

   /// <summary>Human-readable activity description.</summary>
   [JsonPropertyName("m")]
   public string? Message { get; init; }
}

/// <summary>
/// Fleet-wide dashboard summary data for the admin landing view.
/// </summary>
[SwaggerSchema(Title = "Fleet Summary")]
public readonly struct FleetSummaryDto
{
   /// <summary>Total number of organizations in the portal.</summary>
   [JsonPropertyName("tc")]
   public int TotalOrgCount { get; init; }

   /// <summary>Count of registered instances, keyed by instance-type name.</summary>
   [JsonPropertyName("ict")]
   public Dictionary<string, int>? InstanceCountsByType { get; init; }

   /// <summary>Licenses issued today.</summary>
   [JsonPropertyName("lt")]
   public int LicensesIssuedToday { get; init; }

   /// <summary>Recent registration activity entries.</summary>
   [JsonPropertyName("ra")]
   public List<ActivityEntryDto>? RecentRegistrationActivity { get; init; }

   /// <summary>Health alert messages.</summary>
   [JsonPropertyName("ha")]
   public List<string>? HealthAlerts { get; init; }
}
