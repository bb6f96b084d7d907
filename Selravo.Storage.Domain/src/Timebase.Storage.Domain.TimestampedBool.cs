/*
 * A timestamp paired with a boolean, printed with seven fractional digits.
 */
using System;

namespace Selravo.Storage.Domain
{
    public struct TimestampedBool
    {
        public DateTime Timestamp { get; set; }
        public bool Value { get; set; }

        public override string ToString()
        {
            return $"{Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff")} {Value}";
        }
    }
}
