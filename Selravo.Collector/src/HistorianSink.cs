/*
 * Pairs a historian Client with the dataset name used alongside it.
 */
using Selravo.Historian.Client;

namespace Selravo.Collector;

public sealed record HistorianSink(Client Client, string Dataset);
