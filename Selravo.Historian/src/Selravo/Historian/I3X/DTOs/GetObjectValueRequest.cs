using ModelContextProtocol.Server;

namespace Selravo.Historian.I3X.DTOs;

/// <summary>Request to retrieve the current value of one or more objects by their Element IDs.</summary>
public record GetObjectValueRequest : ElementIdRequest
{
    /// <summary>Controls recursion into child objects for composition objects. Default is 1 (self + immediate children). Use 0 for self only, or -1 for unlimited recursion.</summary>
    public int MaxDepth { get; init; } = 1;
}
