/*
 * Declares the option enums and the immutable request and response records exchanged with an I3X
 * server. Each enum member carries a Display attribute whose Order and Name give it a list
 * position and a readable label. The records use init-only properties, so values are fixed at
 * construction; string ids default to empty, element lists to empty collections, and MaxDepth to
 * 1.
 */
using System.ComponentModel.DataAnnotations;

// Generic OPC UA I3X Data + Az — Models
namespace Selravo.Connect.CESMII.I3X;

public enum I3xAuthScheme
{
    [Display(Order = 0, Name = "None")]              None,
    [Display(Order = 1, Name = "Bearer token")]      Bearer,
    [Display(Order = 2, Name = "OAuth2 client credentials")] OAuth2,
    [Display(Order = 3, Name = "Basic (username / password)")] Basic,
    [Display(Order = 4, Name = "API key header")]     ApiKey
}

public enum I3xExpansion
{
    [Display(Order = 0, Name = "None (leaf objects)")] None,
    [Display(Order = 1, Name = "Per-leaf paths")]     LeafPaths,
    [Display(Order = 2, Name = "Composite columns")]   CompositeColumns
}

public sealed record I3xHistoricalValueResult
{
    public bool IsComposition { get; init; }
    /// <summary>
    /// Unlike the other lists, Values has no empty default; null! only silences the nullable
    /// warning, so it stays null unless an initializer sets it.
    /// </summary>
    public List<I3xVqt> Values { get; init; } = null!;
}

public sealed record I3xCreateSubscriptionResponse
{
    public string ClientId { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
    public string? DisplayName { get; init; }
}

public sealed record I3xSyncUpdateEntry
{
    public string ElementId { get; init; } = "";
    public object? Value { get; init; }
    /// <summary>
    /// An entry built without a quality reads as "Good".
    /// </summary>
    public string Quality { get; init; } = "Good";
    public string Timestamp { get; init; } = "";
}

public sealed record I3xGetObjectHistoryRequest
{
    public List<string> ElementIds { get; init; } = [];
    public string? StartTime { get; init; }
    public string? EndTime { get; init; }
    public int MaxDepth { get; init; } = 1;
}

public sealed record I3xGetObjectValueRequest
{
    public List<string> ElementIds { get; init; } = [];
    public int MaxDepth { get; init; } = 1;
}

public sealed record I3xCreateSubscriptionRequest
{
    public string ClientId { get; init; } = "";
    public string? DisplayName { get; init; }
}

public sealed record I3xRegisterItemsRequest
{
    public string ClientId { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
    public List<string> ElementIds { get; init; } = [];
    /// <summary>
    /// MaxDepth defaults to 1 here, as in the value and history requests.
    /// </summary>
    public int MaxDepth { get; init; } = 1;
}

public sealed record I3xStreamRequest
{
    public string ClientId { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
}
