/*
 * Immutable timestamped value with quality; End and Duration are optional.
 */
using System;

namespace Selravo.Connect.InfoHub.Client;

public sealed record InfoHubTagValue(DateTimeOffset Timestamp, double? Value, int Quality, DateTimeOffset? End = null, long? Duration = null);
