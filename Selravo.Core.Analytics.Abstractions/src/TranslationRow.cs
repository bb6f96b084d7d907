using System;
using System.Collections.Generic;

namespace Selravo.Core.Analytics.Abstractions.Data
{
    /// <summary>
    /// One timestamp with one point per stream, kept in the order the streams were given.
    /// </summary>
    public class TranslationRow
    {
        /// <summary>
        /// The timestamp when the original source points were acquired
        /// </summary>
        public DateTime Timestamp { get; private set; }
        /// <summary>
        /// The individual points in the row
        /// </summary>
        public List<ITranslationPoint> Points { get; private set; }

        public TranslationRow(DateTime timestamp, List<ITranslationPoint> points)
        {
            Timestamp = timestamp;
            // A null list is replaced with an empty one, so Points is never null.
            Points = points ?? new List<ITranslationPoint>();
        }

        public TranslationRow(DateTime timestamp)
        {
            Timestamp = timestamp;
            Points = new List<ITranslationPoint>();
        }

        public void AddPoint(ITranslationPoint point)
        {
            Points.Add(point);
        }
    }
}
