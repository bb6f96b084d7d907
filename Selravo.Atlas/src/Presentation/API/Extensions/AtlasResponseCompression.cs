/*
 * Enables response compression, using the shared Selravo setup, only for the API, UI-glue and i3X
 * paths. Everything else, including /api/help, is served uncompressed.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Selravo.Core.API.Compression;

namespace Selravo.Atlas.Presentation.API.Extensions;

internal static class AtlasResponseCompression
{
    public static IServiceCollection AddAtlasResponseCompression(this IServiceCollection services)
        => services.AddSelravoResponseCompression();

    public static bool ShouldCompress(PathString path)
    {
        // Matching is by whole segment. For example, "/api/v1/x" is compressed, "/api/help/x" is
        // not, and "/application" is not.
        return (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/help"))
            || path.StartsWithSegments("/app")
            || path.StartsWithSegments("/i3x");
    }

    public static IApplicationBuilder UseAtlasResponseCompression(this IApplicationBuilder app)
    {
        return app.UseWhen(context => ShouldCompress(context.Request.Path), branch =>
        {
            branch.UseResponseCompression();
        });
    }
}
