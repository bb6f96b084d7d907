namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>Identifies a full-row worker by branch, domain, type flag and uri.</summary>
public readonly record struct FullRowWorkerKey(string Branch, string Domain, bool IsType, string Uri);
