namespace Selravo.Bridge.Api;

/// <summary>One Atlas type for the pickers: URI, display label, whether it is abstract, and its kind (entity, relationship or enum).</summary>
public sealed record AtlasLookupType(string Uri, string Label, bool IsAbstract, string? Kind);
