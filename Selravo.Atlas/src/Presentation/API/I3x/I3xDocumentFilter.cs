/*
 * Swashbuckle document filter that acts only on the OpenAPI document named i3x: it sets a fixed
 * info version and description and replaces the tag list with four fixed tags. Any other document
 * passes through unchanged.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// Constant <c>info</c>/<c>tags</c> for the i3X OpenAPI document.
/// Only the fixed metadata is applied here; <c>paths</c> is left exactly as generated.
/// </summary>
internal sealed class I3xDocumentFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        // The match is case-sensitive, so a document named "I3X" or any other name is left
        // untouched.
        if (!string.Equals(context.DocumentName, "i3x", StringComparison.Ordinal))
        {
            return;
        }

        // Info may be absent, so it is created first to keep the assignments below from failing.
        swaggerDoc.Info ??= new OpenApiInfo();
        swaggerDoc.Info.Version = "1.0";
        swaggerDoc.Info.Description =
            "The CESMII i3X API for Selravo Atlas (final 1.0). A read-only i3X " +
            "provider: it serves current values and polling subscriptions, with no " +
            "write/update endpoints and no stream. Errors use the RFC 9457 responseDetail " +
            "object; /subscriptions/sync returns sequenced batches.";
        // Assigning a new set drops any tags already on the document, leaving only these four.
        swaggerDoc.Tags = new HashSet<OpenApiTag>
        {
            new() { Name = "Info", Description = "Server version and capabilities" },
            new() { Name = "Explore", Description = "Browse namespaces, types, and objects" },
            new() { Name = "Query", Description = "Query current and historical values" },
            new() { Name = "Subscribe", Description = "Manage real-time data subscriptions" }
        };
    }
}
