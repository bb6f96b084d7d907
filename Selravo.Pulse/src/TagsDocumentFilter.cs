/*
 * Throws away whatever document-level tags were generated and puts in exactly three: Identity,
 * Clients and Users.
 */
using Microsoft.OpenApi;

using Swashbuckle.AspNetCore.SwaggerGen;



namespace Selravo.Pulse;



public class TagsDocumentFilter : IDocumentFilter

{

	public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)

	{

		swaggerDoc.Tags = new HashSet<OpenApiTag>

		{

			new() { Name = "Identity" },

			new() { Name = "Clients" },

			new() { Name = "Users" }

		};

	}

}
