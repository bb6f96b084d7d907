/*
 * Pairs a dataset, topic name and filter as one value, compared member by member.
 */
namespace Selravo.Connect.Selravo.Historian;
internal readonly record struct CatalogResolution(string Dataset, string TopicName, string Filter);
