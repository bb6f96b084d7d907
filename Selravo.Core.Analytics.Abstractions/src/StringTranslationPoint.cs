/*
 * Holds one text cell of a translated row: its value, quality and a Carried flag. This public
 * property replaces the interface's default false.
 */
namespace Selravo.Core.Analytics.Abstractions.Data
{
    public class StringTranslationPoint : IStringTranslationPoint
    {
        public byte Quality { get; private set; }
        public string Value { get; private set; }
        public bool Carried { get; private set; }

        public StringTranslationPoint(string value, byte quality, bool carried = false)
        {
            Value = value;
            Quality = quality;
            Carried = carried;
        }
    }
}
