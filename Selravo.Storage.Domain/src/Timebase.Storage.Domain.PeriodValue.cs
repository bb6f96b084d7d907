/*
 * Pairs a time period with an optional reading, where the setter turns non-finite and extreme
 * values into null.
 */
namespace Selravo.Storage.Domain
{
    public struct PeriodValue
    {
        double? _value;
        public TimePeriod Period { get; set; }
        public double? Value
        {
            get { return _value; }
            // NaN, both infinities, MinValue, MaxValue and Epsilon are stored as null, so the
            // property never reports them as real numbers.
            set { _value = value is double.NaN or double.MinValue or double.MaxValue or double.NegativeInfinity or double.PositiveInfinity or double.Epsilon ? null : value; }
        }

        public override string ToString()
        {
            return $"{Period} {(_value == null ? "null" : _value.ToString())}";
        }
    }
}
