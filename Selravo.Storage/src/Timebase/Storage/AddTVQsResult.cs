/*
 * Immutable value type counting accepted entries and entries dropped, split by three drop reasons.
 */
namespace Selravo.Storage;

public readonly record struct AddTVQsResult(int Accepted, int DroppedClockSkew, int DroppedPastPurgePoint, int DroppedPastLateDataAge);
