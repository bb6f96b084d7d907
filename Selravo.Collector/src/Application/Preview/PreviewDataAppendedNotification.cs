using MediatR;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Application.Preview;

/// <summary>A sample reached a preview instance's append loop (internal event).</summary>
public sealed record PreviewDataAppendedNotification(string InstanceId, string Tagname, TVQ Sample) : INotification;
