using System.Collections.Concurrent;
using System.Threading.Channels;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>Process-wide <see cref="IValueSubscriptionRegistry"/>: group key -> connection-scoped writers. TryWrite only, so a slow client drops instead of backpressuring the committer thread.</summary>
public sealed class ValueSubscriptionRegistry : IValueSubscriptionRegistry
{
    /// <summary>
    /// Inner maps are dropped once empty, so a key exists only while it has at least one writer.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, ChannelWriter<ValueRowSetDto>>> _byKey=new();

    public Guid Register(string groupKey,ChannelWriter<ValueRowSetDto> writer)
    {
        ArgumentNullException.ThrowIfNull(groupKey);ArgumentNullException.ThrowIfNull(writer);
        // A fresh token per registration lets one connection hold several writers under the same
        // key.
        var token=Guid.NewGuid();
        // Retry against a concurrent Unregister's key removal; adding ON a removed inner map would be a silent lost subscription.
        ConcurrentDictionary<Guid,ChannelWriter<ValueRowSetDto>> map;
        do{map=_byKey.GetOrAdd(groupKey,_=>new ConcurrentDictionary<Guid,ChannelWriter<ValueRowSetDto>>());lock(map){map[token]=writer;}}
        while(!_byKey.TryGetValue(groupKey,out var now)||!ReferenceEquals(now,map));
        return token;
    }

    public void Unregister(string groupKey,Guid token)
    {
        if(groupKey is null)return;
        if(!_byKey.TryGetValue(groupKey,out var map))return;
        map.TryRemove(token,out _);
        // Removes the key only if it still maps to this exact inner map, so a map Register has
        // just swapped in is never dropped.
        lock(map){if(map.IsEmpty)_byKey.TryRemove(new KeyValuePair<string,ConcurrentDictionary<Guid,ChannelWriter<ValueRowSetDto>>>(groupKey,map));}
    }

    public void Dispatch(string groupKey,ValueRowSetDto dto)
    {
        if(!_byKey.TryGetValue(groupKey,out var map))return;
        // Writers added or removed during the loop may or may not receive this dto; a full or
        // completed channel just loses it.
        foreach(var writer in map.Values)writer.TryWrite(dto);
    }
}
