/*
 * Enforces client and optional user usage policies at authorization time and reads the related
 * settings. AuthorizeAsync merges each caller's stored policy with the "[default]" record and
 * rejects a handle outside any non-empty allowlist. It then sends the client layer, plus the user
 * layer when a user id is given, to the counter manager in one Charge call. GageOptions falls back
 * to fixed numbers for settings that are absent.
 */
using Microsoft.Extensions.Configuration;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Authorize-time enforcer: resolves the effective policy for a caller and enforces it against the
/// in-memory counters.
/// </summary>
public sealed class GageEnforcer (IPulse pulse, GageCounterManager counters)
{
    public async Task<GageAuthorization> AuthorizeAsync (
        string clientId, string? userId, string? handle, double amount, DateTime now)
    {
        var resolved = await ResolveAsync (pulse.GageClientPolicies, clientId, () => new GageClientPolicy { Id = "[default]" });

        // allowlist check (deny before charging)
        if (!IsModelAllowed (resolved, handle))
            return GageAuthorization.Forbidden ();

        // The client layer always comes first, and the user layer is appended only after its own
        // allowlist passes.
        var layers = new List<(UsageScope Scope, string Key, ResolvedPolicy Policy)> { (UsageScope.Client, clientId, resolved) };

        if (userId is not null)
        {
            var userResolved = await ResolveAsync (pulse.GageUserPolicies, userId, () => new GageUserPolicy { Id = "[default]" });
            if (!IsModelAllowed (userResolved, handle))
                return GageAuthorization.Forbidden ();
            layers.Add ((UsageScope.User, userId, userResolved));
        }

        // All layers are charged in one call, so a blocked result returns only the retry delay and
        // no charges.
        var result = counters.Charge (layers.ToArray (), amount, now);
        return result.IsBlocked
            ? GageAuthorization.Blocked (result.RetryAfterSeconds)
            : GageAuthorization.Allowed (result.Charges, layers);
    }

    private static async Task<ResolvedPolicy> ResolveAsync<TPolicy> (
        Core.Domain.Storage.IStorage<TPolicy, string> storage, string id, Func<TPolicy> emptyDefault)
        where TPolicy : GagePolicy
    {
        // A missing "[default]" record becomes an empty policy, so the resolver never gets null
        // defaults, while own may be null.
        var defaults = await storage.GetAsync ("[default]") ?? emptyDefault ();
        var own = await storage.GetAsync (id);
        return GagePolicyResolver.Resolve (defaults, own);
    }

    /// <summary>
    /// An empty allowlist admits any handle, even null; with the list ["a"], handle "a" passes but
    /// "b" or null is forbidden.
    /// </summary>
    private static bool IsModelAllowed (ResolvedPolicy policy, string? handle) =>
        policy.AllowedModels.Count == 0 || (handle is not null && policy.AllowedModels.Contains (handle));
}

/// <summary>Gage configuration, read from IConfiguration (section "Gage") with sensible defaults.</summary>
public sealed class GageOptions
{
    public int UsageRetentionDays { get; init; } = 90;
    public int CounterFlushIntervalSeconds { get; init; } = 60;
    public int AnthropicDefaultMaxTokens { get; init; } = 4096;

    /// <summary>
    /// GetValue&lt;int?&gt; yields null for an absent key, so the matching property default is
    /// used.
    /// </summary>
    public static GageOptions FromConfiguration (IConfiguration configuration) => new ()
    {
        UsageRetentionDays = configuration.GetValue<int?> ("Gage:UsageRetentionDays") ?? 90,
        CounterFlushIntervalSeconds = configuration.GetValue<int?> ("Gage:CounterFlushIntervalSeconds") ?? 60,
        AnthropicDefaultMaxTokens = configuration.GetValue<int?> ("Gage:AnthropicDefaultMaxTokens") ?? 4096
    };
}
