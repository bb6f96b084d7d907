using System;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Live metrics for one plugin instance: how many tags in trends bind to
/// this source, how many live subscriptions are active, and the source's
/// last-read timestamp, if any.
/// </summary>
[WireContract]
public sealed record SourceMetrics(
    string Id,
    int TagsInTrends,
    int LiveSubscriptions,
    DateTimeOffset? LastReadUtc);
