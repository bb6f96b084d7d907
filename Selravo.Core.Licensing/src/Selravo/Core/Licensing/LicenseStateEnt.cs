using System;
using System.Collections.Generic;

using MessagePack;

namespace Selravo.Core.Licensing
{
	/// <summary>
	/// Persisted running license state (ADR-0006 / DECISION-005): the rate accumulators and the last-seen
	/// UTC.
	/// </summary>
	[MessagePackObject]
	public struct LicenseStateEnt
	{
		/// <summary>When this snapshot was last written — the elapsed-time anchor for rate aging on restore.</summary>
		[Key(0)] 
		public DateTime LastSeenUtc { get; set; }

		/// <summary>Each rate metric's accumulator, keyed by metric name.</summary>
		[Key(1)] 
		public Dictionary<string, RateAccumulatorEnt>? Accumulators { get; set; }
	}

	/// <summary>A rate accumulator's persisted view.</summary>
	[MessagePackObject]
	public struct RateAccumulatorEnt
	{
		/// <summary>
		/// The start of the accumulation window, written alongside LastSeenUtc so elapsed time can
		/// be measured after a restore.
		/// </summary>
		[Key(0)] 
		public DateTime WindowStart { get; set; }
		/// <summary>
		/// Key numbers fix the MessagePack field positions; renumbering them breaks reading
		/// snapshots that were already persisted.
		/// </summary>
		[Key(1)] 
		public double Value { get; set; }
	}
}
