/*
 * Immutable record holding a required-by-default client id, initialized empty, and an optional
 * display name.
 */
namespace Selravo.Historian.I3X.DTOs;

public record CreateSubscriptionRequest
{
    public string ClientId { get; init; } = "";
    public string? DisplayName { get; init; }
}
