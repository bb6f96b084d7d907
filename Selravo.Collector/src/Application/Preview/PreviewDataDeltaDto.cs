using Selravo.Historian.Shared;

namespace Selravo.Collector.Application.Preview;

/// <summary>
/// Live-data delta pushed to a subscriber of a preview instance. Wire contract;
/// reorder or rename only in lockstep with shared clients.
/// </summary>
public sealed record PreviewDataDeltaDto(string InstanceId, string Tagname, TVQ Sample);
