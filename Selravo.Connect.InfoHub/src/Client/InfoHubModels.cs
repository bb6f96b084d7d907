using System.Text.Json.Serialization;

namespace Selravo.Connect.InfoHub.Client;

/// <summary>Custom chart row.</summary>
public sealed record InfoHubChart(int Id, string? Name);

/// <summary>Custom dashboard row.</summary>
public sealed record InfoHubDashboard(int Id, string? Name);
