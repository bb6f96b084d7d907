using ModelContextProtocol.Server;

namespace Selravo.Historian.I3X.DTOs;

/// <summary>Request to retrieve the historical values of one or more objects by their Element IDs, within a specified time range and with optional recursion into child objects for composition objects.</summary>
public record GetObjectHistoryRequest : ElementIdRequest
{   
    /// <summary>Start of the time range for the historical data. If not provided, returns history starting from the beginning of the object's history.</summary>
    public string StartTime { get; init; } = null!;
    
    /// <summary>End of the time range for the historical data. If not provided, returns history up to the current time.</summary>
    public string EndTime { get; init; } = null!;
    
    /// <summary>Controls recursion into child objects for composition objects. Default is 1 (self + immediate children). Use 0 for self only, or -1 for unlimited recursion.</summary>
    public int MaxDepth { get; init; } = 1;
}
