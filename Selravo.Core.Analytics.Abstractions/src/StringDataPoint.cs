/*
 * Holds one timestamped text sample: a value that may be null, a quality byte and a Boundary flag.
 * All are set once in the constructor, and Boundary defaults to false.
 */
using System;

namespace Selravo.Core.Analytics.Abstractions.Data
{
    public class StringDataPoint : IStringDataPoint
    {
        public DateTime Timestamp { get; private set; }
        public byte Quality { get; private set; }
        public bool Boundary { get; private set; }
        public string Value { get; private set; }

        public StringDataPoint(DateTime timestamp, string value, byte quality, bool boundary = false)
        {
            Timestamp = timestamp;
            Value = value;
            Quality = quality;
            Boundary = boundary;
        }
    }
}
