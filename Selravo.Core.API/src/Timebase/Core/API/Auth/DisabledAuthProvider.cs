using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Selravo.Core.API.Auth;

/// <summary>
/// Authorization policy provider for when auth is turned off: the default policy lets every request
/// through, every named policy refuses, and the fallback policy is the stock provider's.
/// </summary>
/// <remarks>
/// Do NOT wire this in production: the default policy deliberately admits everyone.
/// </remarks>
public sealed class DisabledAuthProvider(IOptions<AuthorizationOptions> options) : IAuthorizationPolicyProvider
{
    private readonly DefaultAuthorizationPolicyProvider _fallbackPolicyProvider = new(options);

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() =>
        Task.FromResult(new AuthorizationPolicyBuilder().RequireAssertion(_ => true).Build());

    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName) =>
        Task.FromResult<AuthorizationPolicy?>(
            new AuthorizationPolicyBuilder().RequireAssertion(_ => false).Build());

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() =>
        _fallbackPolicyProvider.GetFallbackPolicyAsync();
}
