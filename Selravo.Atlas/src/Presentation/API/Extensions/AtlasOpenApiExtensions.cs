/*
 * Registers the Swagger documents: the public v1 and i3x documents always, and "ui" only when
 * development documents are requested. Each API description is sorted into one document by its
 * path prefix. A single bearer scheme is declared and required on every operation. XML doc
 * comments are read when the file exists, and the i3X document and operation filters are attached.
 */
using System.Reflection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using Selravo.Atlas.Presentation.API.I3x;

namespace Selravo.Atlas.Presentation.API.Extensions;

/// <summary>
/// OpenAPI / Swagger registration — the public API (/api/v1) and the i3X API (/i3x/v1) documents
/// always, and the UI-glue surface (/app/v1) only when development documents are requested.
/// </summary>
internal static class AtlasOpenApiExtensions
{
    internal static void ConfigureAtlasOpenApi(this SwaggerGenOptions opts, bool includeDevelopmentDocs)
    {
        opts.SwaggerDoc("v1", new OpenApiInfo { Title = "Selravo Atlas API", Version = "v1", Description = "Atlas public API" });
        // When this is false no "ui" document exists, so /app/v1 endpoints appear in no document
        // at all.
        if (includeDevelopmentDocs)
        {
            opts.SwaggerDoc("ui", new OpenApiInfo { Title = "Selravo Atlas — UI-Glue API", Version = "ui", Description = "Internal UI-glue surface. Generated in Development builds only." });
        }

        opts.SwaggerDoc("i3x", new OpenApiInfo
        {
            Title = "Selravo Atlas i3X API",
        });
        opts.DocumentFilter<I3xDocumentFilter>();

        // One Bearer scheme shared by every operation. Global security means every operation
        // prompts (and sends) the token.
        var bearerScheme = new OpenApiSecurityScheme
        {
            Name = "Authentication",
            Description = "Paste ONLY the raw Pulse JWT (no 'Bearer ' prefix) - Swagger adds the scheme.",
            In = ParameterLocation.Header,
            Type = SecuritySchemeType.Http,
            Scheme = "bearer",
            BearerFormat = "JWT"
        };
        opts.AddSecurityDefinition("Bearer", bearerScheme);
        // The requirement is built per document because the scheme reference has to point into
        // that document.
        opts.AddSecurityRequirement(document => new OpenApiSecurityRequirement
        {
            { new OpenApiSecuritySchemeReference("Bearer", document), new List<string>() }
        });

        opts.DocInclusionPredicate((documentName, apiDescription) =>
        {
            // RelativePath has no leading slash, so one is added before matching. For example,
            // "api/v1/domains" becomes "/api/v1/domains" and goes to v1 only. Any unknown document
            // name includes nothing.
            var relativePath = "/" + (apiDescription.RelativePath ?? string.Empty);
            return documentName switch
            {
                "v1" => relativePath.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase),
                "i3x" => relativePath.StartsWith("/i3x/v1/", StringComparison.OrdinalIgnoreCase),
                "ui" => relativePath.StartsWith("/app/v1/", StringComparison.OrdinalIgnoreCase),
                _ => false,
            };
        });

        // The XML file is expected next to the binaries and named after the assembly. If it is
        // absent, operations simply have no descriptions.
        var xml = Path.Combine(AppContext.BaseDirectory, Assembly.GetExecutingAssembly().GetName().Name + ".xml");
        if (File.Exists(xml))
        {
            opts.IncludeXmlComments(xml);
        }

        opts.OperationFilter<I3xOperationFilter>();
    }
}
