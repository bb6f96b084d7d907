/*
 * Value record giving an instance's queue depth and its counts of dropped and unshippable batches.
 */
namespace Selravo.Bridge;

public sealed record PumpStatus(
    string InstanceId,
    int QueueDepth,
    long DroppedBatches,
    long UnshippableBatches);
