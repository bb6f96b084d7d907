using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

/// <summary>Per-source outcome of a search.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SourceSearchStatus { Ok, Failed, TimedOut }
