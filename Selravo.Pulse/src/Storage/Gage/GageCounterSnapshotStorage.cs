/*
 * Defines the MessagePack shapes for a flushed snapshot of windowed counters: a flush time plus
 * counters nested under two levels of string keys.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using Selravo.Core.Storage.Mpac;

namespace Selravo.Pulse.Storage.Gage;

[MessagePackObject]
public struct WindowCounterEnt
{
	[Key(0)] public DateTime WindowStart { get; set; }
	[Key(1)] public double  Accumulated  { get; set; }
}

[MessagePackObject]
public struct GageCounterSnapshotEnt
{
	[Key(0)] public DateTime                                             FlushedAt { get; set; }
	/// <summary>
	/// The outer and inner string keys together locate one WindowCounterEnt.
	/// </summary>
	[Key(1)] public Dictionary<string, Dictionary<string, WindowCounterEnt>> Counters { get; set; }
}
