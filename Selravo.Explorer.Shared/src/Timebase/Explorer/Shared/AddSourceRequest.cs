using System.Text.Json;
using System.Text.Json.Serialization;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Request body for adding a source.
/// </summary>
[WireContract]
public record AddSourceRequest(string Type, string Name, JsonElement Details);
