/*
 * Configures Swashbuckle to build two OpenAPI documents from one set of endpoints: "v1" for routes
 * under api/ and "i3x" for routes under i3x/v1/, each post-processed by its own document filter.
 * XML doc comments and a bearer-JWT security requirement are added to the generator options.
 */
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.OpenApi;
using System.Reflection;
using Selravo.Historian;
using Selravo.Historian.Domain;
using Selravo.Historian.I3X;

namespace Selravo.Historian
{
    public static class HistorianOpenApiExtensions
    {
        public static void ConfigureHistorianOpenApi(this SwaggerGenOptions config)
        {
            config.SwaggerDoc("v1", new()
            {
                Title = "Selravo Historian API",
                Version = "v1",
                Description = "The official Selravo Historian API. Use Selravo Pulse to configure and manage authorization.",
            });

            config.DocumentFilter<TagsDocumentFilter>();

            config.EnableAnnotations();

            // Files are looked for next to the binaries, named after the executing assembly with
            // .xml and .Shared.xml; each is included only if it exists.
            var assemblyName = Assembly.GetExecutingAssembly().GetName().Name!;
            foreach (var suffix in (string[])[".xml", ".Shared.xml"])
            {
                var path = Path.Combine(AppContext.BaseDirectory, assemblyName + suffix);
                if (File.Exists(path))
                {
                    config.IncludeXmlComments(path);
                }
            }

            var schema = new OpenApiSecurityScheme
            {
                Name = "Authentication",
                Description = "Paste ONLY the raw Pulse JWT (no 'Bearer ' prefix) - Swagger adds the scheme.",
                In = ParameterLocation.Header,
                Type = SecuritySchemeType.Http,
                Scheme = "bearer",
                BearerFormat = "JWT"
            };

            // The requirement refers to the scheme by the key "Bearer", so both names must stay
            // equal; the empty list means no scopes.
            config.AddSecurityDefinition("Bearer", schema);
            config.AddSecurityRequirement(document => new OpenApiSecurityRequirement
            {
                { new OpenApiSecuritySchemeReference("Bearer", document), new List<string>() }
            });

            config.SwaggerDoc("i3x", new()
            {
            });

            config.DocumentFilter<I3xDocumentFilter>();

            // A path like api/tags goes only to v1 and i3x/v1/objects only to i3x; a null path
            // becomes empty and lands in neither, while any other document name takes every
            // endpoint.
            config.DocInclusionPredicate((docName, apiDesc) =>
            {
                var path = apiDesc.RelativePath ?? "";
                return docName switch
                {
                    "v1" => path.StartsWith("api/"),
                    "i3x" => path.StartsWith("i3x/v1/"),
                    _ => true,
                };
            });
        }
    }
}
