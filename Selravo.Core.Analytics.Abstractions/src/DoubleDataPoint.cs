/*
 * Holds one timestamped numeric sample: a nullable value, a quality byte and a Boundary flag. All
 * are set once in the constructor, and Boundary defaults to false.
 */
using System;

namespace Selravo.Core.Analytics.Abstractions.Data
{
    public class DoubleDataPoint : IDoubleDataPoint
    {
        public DateTime Timestamp { get; private set; }
        public byte Quality { get; private set; }
        public bool Boundary { get; private set; }
        public double? Value { get; private set; }

        public DoubleDataPoint(DateTime timestamp, double? value, byte quality, bool boundary = false)
        {
            Timestamp = timestamp;
            Value = value;
            Quality = quality;
            Boundary = boundary;
        }
    }
}
