using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Attaches the Pulse bearer token and the acting-user subject header to the
/// outbound Gage call. In a cross-agent invocation (ADR-0005) the subject is
/// the ORIGINAL requesting user (carried via <see cref="IAgentExecutionContext"/>),
/// not this service's own identity, so Gage's checkpoint identifies the real
/// requester. Quill's existing <c>PulseIdentityResolutionHandler</c> reads this
/// inbound header (same name: <see cref="SubjectHeader"/>).
/// </summary>
public sealed class GageAuthHandler : DelegatingHandler
{
    private const string SubjectHeader = "X-Gage-Subject";
    private const string Component = "Gage";

    private readonly IGageTokenProvider _tokenProvider;
    private readonly IAgentExecutionContext _executionContext;
    private readonly ILogger<GageAuthHandler> _logger;

    public GageAuthHandler(IGageTokenProvider tokenProvider, IAgentExecutionContext executionContext, ILogger<GageAuthHandler> logger)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _executionContext = executionContext ?? throw new ArgumentNullException(nameof(executionContext));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The token is fetched on every request so a refreshed token is used without rebuilding
        // the client.
        var token = await _tokenProvider.GetTokenAsync(cancellationToken);
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        else
        {
            // The request is still sent without a token, so the failure shows as the upstream's
            // 401 rather than an exception here.
            _logger.LogWarning("{Component} upstream call to {Uri} is going out with no bearer token (none could be acquired); expect a 401 from the proxy.", Component, request.RequestUri);
        }

        // Any subject already on the request is removed first so a retried or reused request never
        // carries a stale or duplicate acting user.
        request.Headers.Remove(SubjectHeader);
        var acting = _executionContext.ActingUser;
        // With no acting user the header is left off entirely instead of being sent empty.
        if (!string.IsNullOrEmpty(acting))
        {
            request.Headers.Add(SubjectHeader, acting);
        }

        var sw = Stopwatch.StartNew();
        _logger.LogDebug("{Component} upstream call starting: {Method} {Uri}", Component, request.Method, request.RequestUri);
        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            _logger.LogDebug("{Component} upstream call responded: {Method} {Uri} status={StatusCode} elapsedMs={ElapsedMs}", Component, request.Method, request.RequestUri, (int)response.StatusCode, sw.ElapsedMilliseconds);
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} upstream call failed: {Method} {Uri} elapsedMs={ElapsedMs}", Component, request.Method, request.RequestUri, sw.ElapsedMilliseconds);
            // Rethrown after logging so retry and caller handling still see the original
            // exception.
            throw;
        }
    }
}
