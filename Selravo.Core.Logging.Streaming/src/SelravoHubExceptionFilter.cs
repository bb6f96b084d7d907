/*
 * Wraps each hub method invocation. On any exception it logs the hub type name, the method name
 * and the connection id, then rethrows so the caller still sees the failure.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Logging.Streaming;

public sealed class SelravoHubExceptionFilter(ILogger<SelravoHubExceptionFilter> logger)
    : IHubFilter
{
    private readonly ILogger<SelravoHubExceptionFilter> _logger = logger;

    public async ValueTask<object?> InvokeMethodAsync(
        HubInvocationContext context,
        Func<HubInvocationContext, ValueTask<object?>> next)
    {
        try
        {
            return await next(context);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Hub {Hub}.{Method} failed (connection {ConnectionId})",
                context.Hub.GetType().Name,
                context.HubMethodName,
                context.Context.ConnectionId);
            // A bare throw keeps the original stack trace; swallowing the exception here would
            // make the call look successful.
            throw;
        }
    }
}
