using MediatR;

namespace Selravo.Collector.Application.Instances;

/// <summary>
/// An instance's lifecycle state changed (started / stopped / deleted, or a
/// buffer/tag count moved). Drives the state push on the SignalR path.
/// </summary>
public sealed record InstanceStateChangedNotification(
  string InstanceId, bool Enabled,
  DateTime? StartedAt, long BufferCount, int TagCount) : INotification;
