/*
 * A timestamp with an optional double. As in PeriodValue, the setter stores null in place of NaN,
 * infinities, MinValue, MaxValue and Epsilon.
 */
using System;

namespace Selravo.Storage.Domain
{
    public struct TimestampedValue
    {
        double? _value;

        public DateTime Timestamp { get; set; }
        public double? Value
        {
            get { return _value; }
            // Any other value, including zero, is kept unchanged.
            set { _value = value is double.NaN or double.MinValue or double.MaxValue or double.NegativeInfinity or double.PositiveInfinity or double.Epsilon ? null : value; }
        }

        public override string ToString()
        {
            return Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff") + " " + (_value == null ? "null" : _value.ToString());
        }
    }
}
