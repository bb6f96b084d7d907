namespace Selravo.Core.API.Auth;

/// <summary>A single claim as sent to the browser. Separate from
/// <see cref="System.Security.Claims.Claim"/>, which is not serialisable in any
/// useful sense and walks a tree we do not want exposed.</summary>
public sealed record ClaimDto(string Type, string Value);

/// <summary>The authenticated user's identity and authorisation, flattened.
/// Carries no tokens: nothing here is sufficient to act as the user, which is
/// the property that justifies it being readable by script.</summary>
public sealed record MeDto(
    string UserId,
    string DisplayName,
    bool IsAdmin,
    IReadOnlyList<ClaimDto> Claims,
    string Version);
