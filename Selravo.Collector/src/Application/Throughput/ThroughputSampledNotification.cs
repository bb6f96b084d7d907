using MediatR;

namespace Selravo.Collector.Application.Throughput;

/// <summary>A historian instance's measured write throughput.</summary>
public sealed record ThroughputSampledNotification(string InstanceId, DateTime At, double PointsPerSec) : INotification;
