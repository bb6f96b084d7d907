namespace Selravo.Bridge.Api;

/// <summary>One Atlas world (branch and domain) a subscription can draw from.</summary>
public sealed record AtlasLookupWorld(string Branch, string Domain);
