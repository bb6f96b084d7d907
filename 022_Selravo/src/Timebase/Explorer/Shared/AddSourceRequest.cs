using System.Text.Json;
using System.Text.Json.Serialization;

using Timebase.Core.UI.Contracts;

namespace Timebase.Explorer.Shared;

/// <summary>
/// Request body for adding a source.
/// </summary>
[WireContract]
public record AddSourceRequest(string Type, string Name, JsonElement Details);
