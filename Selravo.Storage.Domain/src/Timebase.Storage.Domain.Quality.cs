/*
 * Decodes one quality byte into a status, a sub-status that depends on the status, and limit bits,
 * and turns them into localized text. Each enum member has a Display attribute that names a
 * resource key in EnumDescriptions, which EnumHelper.Description resolves. Status decides which of
 * Bad, Uncertain and Good holds a real sub-status; the other two return NotApplicable. ToString
 * joins the status text, the sub-status text where one exists, and the late marker.
 */
using MessagePack;
using Selravo.Storage.Domain.Resources;
using System.ComponentModel.DataAnnotations;

namespace Selravo.Storage.Domain
{
    /// <summary>
    /// Wraps one quality byte: bits 7-6 status, bits 5-2 sub-status, bits 1-0 limit. For example
    /// 0xC0 (192) is Good, non-specific, not limited.
    /// </summary>
    public struct Quality
    {
        /// <summary>
        /// Value 2 has no member, so a status of binary 10 makes ToString return "Unknown".
        /// </summary>
        public enum QualityFlag : int
        {
            /// <summary>
            /// Description holds a resource key name, not literal text; the text is looked up
            /// through ResourceType when Description() runs.
            /// </summary>
            [Display(Description = nameof(EnumDescriptions.QualityBad), ResourceType = typeof(EnumDescriptions))]
            Bad = 0,
            [Display(Description = nameof(EnumDescriptions.QualityUncertain), ResourceType = typeof(EnumDescriptions))]
            Uncertain = 1,
            [Display(Description = nameof(EnumDescriptions.QualityGood), ResourceType = typeof(EnumDescriptions))]
            Good = 3
        }

        /// <summary>
        /// Only sub-status 0 and 6 have members; for example 0xD8 (216) is Good with sub-status 6,
        /// LocalOverride.
        /// </summary>
        public enum QualityGoodFlag : int
        {
            [Display(Description = nameof(EnumDescriptions.QualityGoodNotApplicable), ResourceType = typeof(EnumDescriptions))]
            NotApplicable = -1,
            [Display(Description = nameof(EnumDescriptions.QualityGoodNonSpecific), ResourceType = typeof(EnumDescriptions))]
            NonSpecific = 0,
            [Display(Description = nameof(EnumDescriptions.QualityGoodLocalOverride), ResourceType = typeof(EnumDescriptions))]
            LocalOverride = 6,
        }

        /// <summary>
        /// The numbers are the four-bit sub-status read from bits 5-2 when the status is Uncertain.
        /// </summary>
        public enum QualityUncertainFlag : int
        {
            [Display(Description = nameof(EnumDescriptions.QualityUncertainNotApplicable), ResourceType = typeof(EnumDescriptions))]
            NotApplicable = -1,
            [Display(Description = nameof(EnumDescriptions.QualityUncertainNonSpecific), ResourceType = typeof(EnumDescriptions))]
            NonSpecific = 0,
            [Display(Description = nameof(EnumDescriptions.QualityUncertainLastUsableValue), ResourceType = typeof(EnumDescriptions))]
            LastUsableValue = 1,
            [Display(Description = nameof(EnumDescriptions.QualityUncertainSensorNotAccurate), ResourceType = typeof(EnumDescriptions))]
            SensorNotAccurate = 4,
            [Display(Description = nameof(EnumDescriptions.QualityUncertainEngineeringUnitsExceeded), ResourceType = typeof(EnumDescriptions))]
            EngineeringUnitsExceeded = 5,
            [Display(Description = nameof(EnumDescriptions.QualityUncertainSubNormal), ResourceType = typeof(EnumDescriptions))]
            SubNormal = 6
        }

        /// <summary>
        /// Covers sub-status 0 to 7; values 8 to 15 can be decoded but have no member.
        /// </summary>
        public enum QualityBadFlag : int
        {
            [Display(Description = nameof(EnumDescriptions.QualityBadNotApplicable), ResourceType = typeof(EnumDescriptions))]
            NotApplicable = -1,
            [Display(Description = nameof(EnumDescriptions.QualityBadNonSpecific), ResourceType = typeof(EnumDescriptions))]
            NonSpecific = 0,
            [Display(Description = nameof(EnumDescriptions.QualityBadConfigurationError), ResourceType = typeof(EnumDescriptions))]
            ConfigurationError = 1,
            [Display(Description = nameof(EnumDescriptions.QualityBadNotConnected), ResourceType = typeof(EnumDescriptions))]
            NotConnected = 2,
            [Display(Description = nameof(EnumDescriptions.QualityBadDeviceFailure), ResourceType = typeof(EnumDescriptions))]
            DeviceFailure = 3,
            [Display(Description = nameof(EnumDescriptions.QualityBadSensorFailure), ResourceType = typeof(EnumDescriptions))]
            SensorFailure = 4,
            [Display(Description = nameof(EnumDescriptions.QualityBadLastKnownValue), ResourceType = typeof(EnumDescriptions))]
            LastKnownValue = 5,
            [Display(Description = nameof(EnumDescriptions.QualityBadCommFailure), ResourceType = typeof(EnumDescriptions))]
            CommFailure = 6,
            [Display(Description = nameof(EnumDescriptions.QualityBadOutOfService), ResourceType = typeof(EnumDescriptions))]
            OutOfService = 7
        }

        /// <summary>
        /// Covers every value of the two limit bits, so Limit always yields a named member.
        /// </summary>
        public enum QualityLimitFlag : int
        {
            [Display(Description = nameof(EnumDescriptions.QualityLimitNotLimited), ResourceType = typeof(EnumDescriptions))]
            NotLimited = 0,
            [Display(Description = nameof(EnumDescriptions.QualityLimitLowLimited), ResourceType = typeof(EnumDescriptions))]
            LowLimited = 1,
            [Display(Description = nameof(EnumDescriptions.QualityLimitHighLimited), ResourceType = typeof(EnumDescriptions))]
            HighLimited = 2,
            [Display(Description = nameof(EnumDescriptions.QualityLimitConstant), ResourceType = typeof(EnumDescriptions))]
            Constant = 3,
        }

        /// <summary>
        /// Holds the raw byte; all properties derive from it on each read and nothing is cached.
        /// </summary>
        internal readonly byte _value;

        /// <summary>
        /// Accepts any byte with no check, so status 2 and sub-statuses without a member can be
        /// stored.
        /// </summary>
        public Quality(byte value)
        {
            _value = value;
        }

        /// <summary>
        /// The Good case shows no sub-status text, even for LocalOverride.
        /// </summary>
        public override string ToString()
        {
            // IsLate reads bit 0, the same bit Limit uses, so LowLimited and Constant both show as
            // late.
            var late = IsLate ? " (Late)" : "";

            // For a sub-status without a member, Description returns null and the brackets come
            // out empty; 0x20 (32), for example, shows as the Bad text followed by "()".
            if (Status == Quality.QualityFlag.Bad) return $"{Status.Description()} ({Bad.Description()}){late}";
            if (Status == Quality.QualityFlag.Good) return $"{Status.Description()}{late}";
            if (Status == Quality.QualityFlag.Uncertain) return $"{Status.Description()} ({Uncertain.Description()}){late}";
            return "Unknown";
        }

        /// <summary>
        /// Compares the full byte, so equal status with different sub-status or limit bits counts
        /// as unequal. Equals and GetHashCode are not overridden to match.
        /// </summary>
        public static bool operator ==(Quality a, Quality b)
        {
            // Compares raw bytes; 0xC0 and 0xC3 share Good status but are unequal.
            return a._value == b._value;
        }

        public static bool operator !=(Quality a, Quality b)
        {
            return a._value != b._value;
        }

        public QualityFlag Status
        {
            // Shifts out the lower six bits, giving 0 to 3. For example 0x40 (64) gives 1,
            // Uncertain.
            get { return (QualityFlag)((_value) >> 6); }
        }

        /// <summary>
        /// Returns NotApplicable (-1) for any other status, a value the masked bits can never
        /// produce.
        /// </summary>
        public QualityBadFlag Bad
        {
            // Masks bits 5-2 and shifts: 0x18 (24) gives 6, CommFailure. Sub-status values with no
            // member still cast and keep their number.
            get { return Status == QualityFlag.Bad ? (QualityBadFlag)((_value & 60) >> 2) : QualityBadFlag.NotApplicable; }
        }

        public QualityUncertainFlag Uncertain
        {
            // For example 0x54 (84) has status 1 and sub-status 5, EngineeringUnitsExceeded.
            get { return Status == QualityFlag.Uncertain ? (QualityUncertainFlag)((_value & 60) >> 2) : QualityUncertainFlag.NotApplicable; }

        }

        public QualityGoodFlag Good
        {
            // Same masking as Bad; 0xC0 (192), the default quality of TVQ, gives NonSpecific.
            get { return Status == QualityFlag.Good ? (QualityGoodFlag)((_value & 60) >> 2) : QualityGoodFlag.NotApplicable; }
        }

        public QualityLimitFlag Limit
        {
            // Lower two bits; 0x41 (65) gives Uncertain with LowLimited.
            get { return (QualityLimitFlag)(_value & 3); }
        }

        /// <summary>
        /// Declared readonly, so calling it on a readonly Quality does not make a defensive copy.
        /// </summary>
        public readonly bool IsLate
        {
            // Late when the lowest bit is set.
            get { return (_value & 1) != 0; }
        }
    }
}
