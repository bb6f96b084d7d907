using System.Threading.Channels;
using Timebase.Atlas.Shared.Model;

namespace Timebase.Atlas.Shared.Subscriptions;

/// <summary>
/// Events are read from Reader. Dispose asynchronously to end the subscription.
/// </summary>
public interface IPropertyChangeSubscription : IAsyncDisposable
{
    ChannelReader<PropertyChangeEvent> Reader { get; }
}
