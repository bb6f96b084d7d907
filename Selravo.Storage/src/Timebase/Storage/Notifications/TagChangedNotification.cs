using System;
using MediatR;

namespace Selravo.Storage.Notifications
{
  /// <summary>
  /// Broadcast whenever tag metadata changes.
  /// </summary>
  public sealed record TagChangedNotification(
      string Dataset,
      string Tagname,
      TagInfo TagInfo,
      NotificationType Type,
      DateTime Timestamp) : INotification;
}
