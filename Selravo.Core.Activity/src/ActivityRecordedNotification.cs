/*
 * Wraps a recorded activity event so MediatR can publish it.
 */
using MediatR;

namespace Selravo.Core.Activity;

public sealed record ActivityRecordedNotification(ActivityEvent Event) : INotification;
