namespace Selravo.Collector.Application.Throughput;

/// <summary>Per-instance throughput sample in the push payload. Wire contract; keep stable.</summary>
public sealed record ThroughputSampleDto(string InstanceId, DateTime At, double PointsPerSec);
