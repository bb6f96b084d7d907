using Timebase.Core.Domain.Abstraction.Messages.Data.Query;
using Timebase.Core.Query.Abstractions.Constants;

namespace Timebase.Storage;

/// <summary>
/// Counts per call: values accepted, and values dropped for each rejection reason.
/// </summary>
public readonly record struct AddTVQsResult(int Accepted, int DroppedClockSkew, int DroppedPastPurgePoint, int DroppedPastLateDataAge);
