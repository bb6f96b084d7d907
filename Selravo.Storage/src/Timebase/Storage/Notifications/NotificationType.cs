/*
 * Explicit values 0 to 2 fix each kind's number, whatever the member order.
 */
namespace Selravo.Storage.Notifications
{
    public enum NotificationType
    {
        Created = 0,
        Updated = 1,
        Deleted = 2,
    }
}
