using Microsoft.AspNetCore.OpenApi;
using Microsoft.OpenApi;

namespace Selravo.Collector.Infrastructure.OpenApi;

internal static class CollectorOpenApiExtensions
{
	/// <summary>
	/// Registers the collector's OpenAPI document customization on the given OpenApiOptions.
	/// </summary>
	internal static void ConfigureCollectorOpenApi (this OpenApiOptions options)
	{
		// Runs on every document generation, so the Info, servers and scheme are rewritten each
		// time rather than patched once.
		options.AddDocumentTransformer ((doc, _, _) =>
		{
			ApplyCollectorDocument (doc);
			return Task.CompletedTask;
		});
	}

	/// <summary>
	/// Applies the collector's OpenAPI title, version, and Bearer security scheme to the document.
	/// </summary>
	internal static void ApplyCollectorDocument (OpenApiDocument doc)
	{
		doc.Info = new OpenApiInfo { Title = "Selravo Collector API", Version = "v1" };
		// Clearing servers makes clients such as Swagger UI send requests to the origin that
		// served the document.
		doc.Servers?.Clear();
		doc.Components ??= new OpenApiComponents();
		// Indexer assignment overwrites any existing "Bearer" scheme instead of throwing on a
		// duplicate key.
		doc.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();
		doc.Components.SecuritySchemes["Bearer"] = new OpenApiSecurityScheme
		{
			Name = "Authentication",
			Description = "Paste ONLY the raw Pulse JWT (no 'Bearer ' prefix) - Swagger adds the scheme.",
			In = ParameterLocation.Header,
			Type = SecuritySchemeType.Http,
			Scheme = "bearer",
			BearerFormat = "JWT"
		};
		doc.Security ??= new List<OpenApiSecurityRequirement>();
		// A document-wide requirement with an empty scope list applies bearer auth to every
		// operation.
		doc.Security.Add(new OpenApiSecurityRequirement
		{
			[new OpenApiSecuritySchemeReference("Bearer", doc, null)] = new List<string>()
		});
	}
}
