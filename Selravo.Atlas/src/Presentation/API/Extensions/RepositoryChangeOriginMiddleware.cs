using Selravo.Atlas.Infrastructure.Git;

namespace Selravo.Atlas.Presentation.API.Extensions;

/// <summary>
/// Wraps every HTTP request in a <see cref="RepositoryChangeOrigin"/> scope built from the
/// browser's per-tab id header, so the repository file watcher can name the browser tab behind
/// each commit. The header is used only when it carries exactly one value.
/// </summary>
public static class RepositoryChangeOriginMiddleware
{
    public static IApplicationBuilder UseRepositoryChangeOrigin(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            const string header = "Atlas-Origin-Tab";
            var headerValues = context.Request.Headers[header];
            // A missing header (count 0) or a repeated header (count 2 or more) both give a null
            // origin, and the scope is still opened.
            using var origin = RepositoryChangeOrigin.Begin(headerValues.Count == 1 ? headerValues[0] : null);
            // The scope is disposed only after the rest of the pipeline finishes, so commits made
            // anywhere in the request see the tab id.
            await next();
        });
    }
}
