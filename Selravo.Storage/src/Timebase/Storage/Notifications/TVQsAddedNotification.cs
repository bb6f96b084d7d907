/*
 * A MediatR notification that carries the dataset name, the tag name and the TVQs that were added.
 */
using MediatR;
using Selravo.Storage.Domain;

namespace Selravo.Storage.Notifications
{
    public sealed record TVQsAddedNotification(string Dataset, string Tagname, List<TVQ> TVQs) : INotification;
}
