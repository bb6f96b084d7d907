/*
 * Registers problem-details handling with a customization that fills in the type and title from
 * the status code, and registers AtlasExceptionHandler alongside it. The status-to-type pairs are
 * the same ones ErrorExtensions uses.
 */
using Microsoft.AspNetCore.Http;

namespace Selravo.Atlas.Presentation.API.Extensions;

public static class AtlasProblemDetailsExtensions
{
    public static IServiceCollection AddAtlasProblemDetails(this IServiceCollection services)
    {
        services.AddProblemDetails(options =>
        {
            options.CustomizeProblemDetails = ctx =>
            {
                // A problem that already has a type under the Atlas errors prefix keeps its own
                // type and title. This covers results built by ToHttpResult.
                if (ctx.ProblemDetails.Type?.StartsWith("https://docs.example/errors/", StringComparison.Ordinal) == true)
                {
                    return;
                }

                (ctx.ProblemDetails.Type, ctx.ProblemDetails.Title) = ctx.ProblemDetails.Status switch
                {
                    400 => ("https://docs.example/errors/invalid-request", "Invalid Request"),
                    401 => ("https://docs.example/errors/unauthorized", "Unauthorized"),
                    403 => ("https://docs.example/errors/forbidden", "Forbidden"),
                    404 => ("https://docs.example/errors/not-found", "Not Found"),
                    409 => ("https://docs.example/errors/conflict", "Conflict"),
                    422 => ("https://docs.example/errors/validation-failed", "Validation failed"),
                    500 => ("https://docs.example/errors/internal-error", "Internal Server Error"),
                    _ => (ctx.ProblemDetails.Type, ctx.ProblemDetails.Title),
                };
            };
        });

        // Registering the handler here means that adding problem details also brings in the 422
        // validation mapping.
        services.AddExceptionHandler<AtlasExceptionHandler>();
        return services;
    }
}
