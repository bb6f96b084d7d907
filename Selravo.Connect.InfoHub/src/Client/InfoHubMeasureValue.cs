/*
 * Immutable record for one value over a period, plus optional metadata lists and flags.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Connect.InfoHub.Client;

/// <summary>
/// Only PeriodStart, PeriodEnd and Value are required; Preferred defaults to true and Version to 1.
/// </summary>
public sealed record InfoHubMeasureValue(
    DateTimeOffset PeriodStart,
    DateTimeOffset? PeriodEnd,
    double? Value,
    string? Formatted = null,
    long PeriodId = 0,
    long ValueId = 0,
    double? Duration = null,
    DateTimeOffset? RecordedAt = null,
    int Quality = 0,
    bool Preferred = true,
    bool Pending = false,
    int Version = 1,
    IReadOnlyList<InfoHubEventAttributeValue>? Attributes = null,
    IReadOnlyList<InfoHubComment>? Comments = null,
    InfoHubUser? User = null,
    IReadOnlyList<InfoHubLimit>? Limits = null);
