using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Selravo.Historian.I3X;

/// <summary>
/// Constant <c>info</c>/<c>tags</c> for the i3X OpenAPI document.
/// Only the fixed metadata is applied here; <c>paths</c> is left exactly as generated.
/// </summary>
internal sealed class I3xDocumentFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        // Swashbuckle runs document filters for every generated document, so only the one named
        // exactly "i3x" is touched.
        if (!string.Equals(context.DocumentName, "i3x", StringComparison.Ordinal))
        {
            return;
        }

        swaggerDoc.Info ??= new OpenApiInfo();
        swaggerDoc.Info.Version = "1.0";
        swaggerDoc.Info.Description =
            "The CESMII i3X API for Selravo Historian (1.0). Serves current and historical " +
            "values and subscriptions (stream and sync); the write endpoints return 501. " +
            "Errors use the RFC 9457 responseDetail object.";
        // The fixed tag groups the i3X routes are filed under.
        swaggerDoc.Tags = new HashSet<OpenApiTag>
        {
            new() { Name = "Info", Description = "Server version and capabilities" },
            new() { Name = "Explore", Description = "Browse namespaces, types, and objects" },
            new() { Name = "Query", Description = "Query current and historical values" },
            new() { Name = "Update", Description = "Write values (not supported)" },
            new() { Name = "Subscribe", Description = "Manage real-time data subscriptions" }
        };
    }
}
