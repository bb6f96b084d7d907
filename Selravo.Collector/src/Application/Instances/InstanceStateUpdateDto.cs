using Selravo.Core.UI.Contracts;

namespace Selravo.Collector.Application.Instances;

/// <summary>
/// Wire payload for an instance-state push, keyed by <see cref="InstanceId"/>.
/// Wire contract; reorder or rename only in lockstep with shared clients.
/// </summary>
public sealed record InstanceStateUpdateDto(
  string InstanceId, PluginInstanceStatus Status,
  DateTime? StartedAt, long BufferCount, int TagCount);
