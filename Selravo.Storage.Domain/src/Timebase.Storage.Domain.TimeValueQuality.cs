/*
 * Immutable timestamp, value and quality records serialized by MessagePack as three-element
 * arrays. BaseTVQ holds an optional double and TVQ holds any object. Both constructors store the
 * timestamp in UTC, cut down to whole microseconds, so equal instants given in local time or with
 * sub-microsecond ticks end up identical. ToString formats the quality through the Quality type
 * and prints the full-precision UTC time.
 */
using MessagePack;
using System;
using System.ComponentModel.DataAnnotations;
using KeyAttribute = MessagePack.KeyAttribute;
using Selravo.Storage.Domain.Resources;

namespace Selravo.Storage.Domain
{
    [MessagePackObject]
    public readonly struct BaseTVQ 
    {
        internal readonly DateTime _timestampUtc;
        internal readonly double? _value;
        internal readonly byte _quality;

        public BaseTVQ(DateTime timestamp, double? value, byte quality)
        {
            // A UTC value already on a 10-tick (1 µs) boundary is kept as is. Anything else is
            // converted to UTC, treating Unspecified as local, then truncated. For example, ticks
            // ending in 1237 become ticks ending in 1230.
            if (timestamp.Kind == DateTimeKind.Utc && timestamp.Ticks % 10 == 0)
            {
                _timestampUtc = timestamp;
            }
            else
            {
                var ts = timestamp.ToUniversalTime();
                _timestampUtc = ts.AddTicks(-(ts.Ticks % 10));
            }

            // Only double.MinValue becomes null here; NaN and infinities are kept as given.
            _value = value == double.MinValue ? null : value;
            _quality = quality;
        }

        /// <summary>
        /// The Key indices fix each field's position in the serialized array, so reordering them
        /// changes the wire format.
        /// </summary>
        [Key(0)]
        public DateTime Timestamp { get { return _timestampUtc; } }
        [Key(1)]
        public double? Value { get { return _value; } }
        [Key(2)]
        public byte Quality { get { return _quality; } }

        public override string ToString()
        {
            var q = new Quality(_quality);

            return $"{Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff")} {q} {(Value == null ? "null" : Value.ToString())}";
        }
    }

    [MessagePackObject]
    public readonly struct TVQ
    {
        internal readonly DateTime _timestampUtc;
        internal readonly object _value;
        internal readonly byte _quality;

        /// <summary>
        /// Quality defaults to 192 when the caller omits it. The value is stored without
        /// conversion.
        /// </summary>
        public TVQ(DateTime timestamp, object value, byte quality = 192)
        {
            if (timestamp.Kind == DateTimeKind.Utc && timestamp.Ticks % 10 == 0)
            {
                _timestampUtc = timestamp;
            }
            else
            {
                var ts = timestamp.ToUniversalTime();
                _timestampUtc = ts.AddTicks(-(ts.Ticks % 10));
            }

            _value = value;
            _quality = quality;
        }

        [Key(0)]
        public DateTime Timestamp { get { return _timestampUtc; } }
        [Key(1)]
        public object Value { get { return _value; } }
        [Key(2)]
        public byte Quality { get { return _quality; } }

        public override string ToString()
        {
            var q = new Quality(_quality);

            // The runtime type is printed beside the value, because the value can be any object.
            return $"{Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff")} {q} {(Value == null ? "null" : $"{Value} ({Value.GetType()})")}";
        }
    }
}
