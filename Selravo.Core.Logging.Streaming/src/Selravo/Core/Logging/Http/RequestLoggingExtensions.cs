using Microsoft.AspNetCore.Builder;
using Serilog;

namespace Selravo.Core.Logging.Http;

public static class RequestLoggingExtensions
{
    /// <summary>Logs one summary event per HTTP request (method, path, status, elapsed time).</summary>
    public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder app)
        => app.UseSerilogRequestLogging();
}
