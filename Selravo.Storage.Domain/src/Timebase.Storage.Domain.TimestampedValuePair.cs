/*
 * Holds a timestamp with two optional readings. Both setters turn NaN, infinities, MinValue,
 * MaxValue and Epsilon into null, so getters return only ordinary finite values or null. ToString
 * prints "null" for each missing reading.
 */
using System;

namespace Selravo.Storage.Domain
{
    public struct TimestampedValuePair
    {
        double? _firstValue;
        double? _secondValue;

        public DateTime Timestamp { get; set; }
        public double? FirstValue
        {
            get { return _firstValue; }
            // Each value of the pair is filtered separately, so one can be null while the other is
            // kept.
            set { _firstValue = value is double.NaN or double.MinValue or double.MaxValue or double.NegativeInfinity or double.PositiveInfinity or double.Epsilon ? null : value; }
        }
        public double? SecondValue
        {
            get { return _secondValue; }
            // Uses the same filter as FirstValue, so the two readings keep the same rules.
            set { _secondValue = value is double.NaN or double.MinValue or double.MaxValue or double.NegativeInfinity or double.PositiveInfinity or double.Epsilon ? null : value; }
        }


        public override string ToString()
        {
            return $"{Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff")} {(_firstValue == null ? "null" : _firstValue.ToString())} {(_secondValue == null ? "null" : _secondValue.ToString())}";
        }
    }
}
