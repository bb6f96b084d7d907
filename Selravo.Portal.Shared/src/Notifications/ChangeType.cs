namespace Selravo.Portal.Shared.Notifications;

/// <summary>
/// Entity change kinds.
/// </summary>
public enum ChangeType
{
    /// <summary>
    /// Entity was created.
    /// </summary>
    Created,

    /// <summary>
    /// Entity was updated.
    /// </summary>
    Updated,

    /// <summary>
    /// Entity was deleted.
    /// </summary>
    Deleted
}
