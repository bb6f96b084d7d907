/*
 * Declares immutable positional records that carry data for registration, a per-user view of
 * policy, totals, quotas and recent log entries, external login providers and client settings;
 * they hold no logic and, being records, compare by value.
 */
using System.Collections.Generic;
namespace Selravo.Pulse.App
{
    public sealed record RegisterRequest(string Username, string FirstName, string LastName);
    public sealed record GageMeView(string UserId, Selravo.Pulse.Shared.Gage.GagePolicyDto Policy, GageUsageTotals Totals, IReadOnlyList<GageQuotaMeter> Quotas, IReadOnlyList<Selravo.Pulse.Shared.Gage.UsageLogEntryDto> Recent);
    public sealed record ExternalProviderDto(string Scheme, string DisplayName, string LogoUri);
    public sealed record ExternalInfoDto(string Provider, string ProviderDisplayName, string SuggestedUsername, string FirstName, string LastName, string Email);
    /// <summary>
    /// TokenExpiry, RefreshTokenExpiry and Enabled are nullable, so an instance can leave them
    /// unset; the List properties stay mutable even though the record's own properties cannot be
    /// reassigned.
    /// </summary>
    public sealed record ClientInputDto(string ClientId, List<string> GrantTypes, List<string> Scopes, List<string> RedirectUris, List<string> Audiences, int? TokenExpiry, int? RefreshTokenExpiry, bool? Enabled);
    public sealed record UnlinkExternalLoginRequest(string Provider, string Key);
}
