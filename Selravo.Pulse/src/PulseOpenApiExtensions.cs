/*
 * Sets up Swashbuckle's single v1 Pulse document: a fixed tag list through TagsDocumentFilter, no
 * routes under app, XML doc files found beside the binary, and one bearer JWT scheme required by
 * every operation.
 */
using Microsoft.OpenApi;

using Swashbuckle.AspNetCore.SwaggerGen;

using System.Reflection;



namespace Selravo.Pulse;



public static class PulseOpenApiExtensions

{

	public static void ConfigurePulseOpenApi(this SwaggerGenOptions config)

	{

		config.SwaggerDoc("v1", new OpenApiInfo

		{

			Title = "Selravo Pulse API",

			Version = "v1",

			Description = "Selravo common services (e.g. Identity, Users, Clients, Roles, License Management, etc.)"

		});



		// replace the document's tags with a fixed set

		config.DocumentFilter<TagsDocumentFilter>();



		config.EnableAnnotations();



		// hide the app routes

		config.DocInclusionPredicate((_, apiDesc) =>

		{

			string relativePath = apiDesc.RelativePath ?? "";



			// The slash is required after app, so the bare app route and anything below it are
			// hidden, in any letter case, while a path such as apps/x stays.
			if (relativePath == "app" || relativePath.StartsWith("app/", StringComparison.OrdinalIgnoreCase))

			{

				return false;

			}



			return true;

		});



		var name = Assembly.GetExecutingAssembly().GetName().Name;



		string[] suffixes = [ ".xml", ".Shared.xml" ];



		foreach (var suffix in suffixes)

		{

			var xmlDocFilePath = Path.Combine(AppContext.BaseDirectory, $"{name}{suffix}");



			// For an assembly named Foo, this checks for Foo.xml and Foo.Shared.xml, and a missing
			// file is skipped instead of failing.
			if (File.Exists(xmlDocFilePath))

			{

				config.IncludeXmlComments(xmlDocFilePath);

			}

		}



		OpenApiSecurityScheme jwtSecurityScheme = new()

		{

			Name = "Authentication",

			Description = "Paste ONLY the raw Pulse JWT (no 'Bearer ' prefix) - Swagger adds the scheme.",

			In = ParameterLocation.Header,

			Type = SecuritySchemeType.Http,

			Scheme = "bearer",

			BearerFormat = "JWT"

		};



		config.AddSecurityDefinition("Bearer", jwtSecurityScheme);



		config.AddSecurityRequirement(document => new()

		{

			[new OpenApiSecuritySchemeReference("Bearer", document)] = []

		});

	}

}
