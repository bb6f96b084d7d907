namespace Selravo.Collector;

/// <summary>
/// A collector instance's link to one historian connection, and the dataset
/// on that historian that receives the instance's data.
/// </summary>
public sealed record HistorianLink(string Id, string Dataset);
