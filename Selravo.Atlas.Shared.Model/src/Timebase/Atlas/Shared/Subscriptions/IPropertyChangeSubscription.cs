/*
 * Subscription handle exposing a channel reader of property change events, released through async
 * disposal.
 */
using System.Threading.Channels;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Shared.Subscriptions;

public interface IPropertyChangeSubscription : IAsyncDisposable
{
    ChannelReader<PropertyChangeEvent> Reader { get; }
}
