using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Licensing;
using Selravo.Pulse.Services.Metrics;

namespace Selravo.Pulse.Auth;

/// <summary>
/// Holds the external identity providers to the licence: at start the number configured is
/// evaluated against the licence's <c>IdPs</c> metric (0 by default, Block), and when the licence
/// does not allow them every external scheme is taken out again, so no one can sign in through it.
/// </summary>
public sealed class IdentityProviderLicenseGate(
    IdentityProviderSchemes schemes,
    IAuthenticationSchemeProvider schemeProvider,
    ILicenseEvaluator evaluator,
    ILogger<IdentityProviderLicenseGate> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (schemes.Names.Count == 0)
        {
            return Task.CompletedTask;
        }

        var evaluation = evaluator.Evaluate(PulseUsageMetrics.IdPs, schemes.Names.Count);
        if (evaluation.Allowed)
        {
            evaluator.Record(PulseUsageMetrics.IdPs, schemes.Names.Count);
            return Task.CompletedTask;
        }

        foreach (var scheme in schemes.Names)
        {
            schemeProvider.RemoveScheme(scheme);
        }

        logger.LogWarning(
            "{Count} external identity provider(s) are configured, but the licence does not allow them ({Reason}); they are not offered for sign-in",
            schemes.Names.Count, evaluation.Reason);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
