/*
 * Holds one numeric cell of a translated row: a nullable value, quality and a Carried flag. This
 * public property replaces the interface's default false.
 */
namespace Selravo.Core.Analytics.Abstractions.Data
{
    public class DoubleTranslationPoint : IDoubleTranslationPoint
    {
        public byte Quality { get; private set; }
        public double? Value { get; private set; }
        public bool Carried { get; private set; }

        public DoubleTranslationPoint(double? value, byte quality, bool carried = false)
        {
            Value = value;
            Quality = quality;
            Carried = carried;
        }
    }
}
