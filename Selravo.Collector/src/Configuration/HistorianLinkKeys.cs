/*
 * Holds three string constants naming the historians, id and dataset properties.
 */
namespace Selravo.Collector.Configuration;

internal static class HistorianLinkKeys
{
    public const string RecordProperty = "historians";
    public const string IdProperty = "id";
    public const string DatasetProperty = "dataset";
}
