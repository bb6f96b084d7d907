namespace Selravo.Bridge.Api;

/// <summary>One Atlas instance for the pickers: element id, display label and its type URI (empty when unknown).</summary>
public sealed record AtlasLookupInstance(string Uri, string Label, string TypeUri);
