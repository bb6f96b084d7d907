/*
 * Holds a timestamp with two boolean flags and prints them on one line, using seven fraction
 * digits to keep full tick precision.
 */
using System;

namespace Selravo.Storage.Domain
{
    public struct TimestampedBoolPair
    {
        public DateTime Timestamp { get; set; }
        public bool FirstFlag { get; set; }
        public bool SecondFlag { get; set; }

        public override string ToString()
        {
            // Timestamp, then the two flags in order.
            return $"{Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff")} {FirstFlag} {SecondFlag}";
        }
    }
}
