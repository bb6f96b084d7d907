/*
 * Applies request logging only to paths under /api, by branching the pipeline with UseWhen so that
 * other paths skip the logging middleware.
 */
using Selravo.Core.Logging.Http;

namespace Selravo.Atlas.Presentation.API.Extensions;

internal static class AtlasRequestLogging
{
    public static bool ShouldLog(PathString path)
    {
        // Matching is by whole segment, so "/api/x" is logged but "/apidocs" is not.
        return path.StartsWithSegments("/api");
    }

    public static IApplicationBuilder UseAtlasRequestLogging(this IApplicationBuilder app)
    {
        return app.UseWhen(context => ShouldLog(context.Request.Path), branch =>
        {
            branch.UseRequestLogging();
        });
    }
}
