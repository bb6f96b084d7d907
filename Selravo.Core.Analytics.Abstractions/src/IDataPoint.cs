using System;

namespace Selravo.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// Represents a single Selravo point
    /// </summary>
    public interface IDataPoint
    {
        /// <summary>
        /// The timestamp when the point was acquired
        /// </summary>
        DateTime Timestamp { get; }
        /// <summary>
        /// The quality of the point
        /// </summary>
        byte Quality { get; }
        /// <summary>
        /// Indicates whether the point was added by the interpolation process for stream-wide consistency
        /// </summary>
        bool Boundary { get; }
    }
}
