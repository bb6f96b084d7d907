/*
 * A time span given by start and end instants, with its length in milliseconds.
 */
using System;

namespace Selravo.Storage.Domain
{
    public struct TimePeriod
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>
        /// Negative when End is before Start. For example, a 1.5 second span gives 1500.
        /// </summary>
        public double Duration
        {
            get { return (End - Start).TotalMilliseconds; }
        }

        public override string ToString()
        {
            // Seven fractional digits print full tick precision for both instants.
            return Start.ToString("yyyy-MM-dd HH:mm:ss.fffffff") + " " + End.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
        }
    }
}
