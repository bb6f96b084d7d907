/*
 * Register adds a channel writer under a group key and returns a token that Unregister later
 * needs. Dispatch sends one row set to a group.
 */
using System;
using System.Threading.Channels;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Subscription fan-out registry.
/// </summary>
public interface IValueSubscriptionRegistry
{
    Guid Register(string groupKey, ChannelWriter<ValueRowSetDto> writer);
    void Unregister(string groupKey, Guid token);
    void Dispatch(string groupKey, ValueRowSetDto dto);
}
