/*
 * Replaces the OpenAPI document's tag list with exactly three tags: Datasets, Tags and Data. The
 * list is assigned rather than merged, so any tags set before this filter runs are discarded.
 */
using Microsoft.OpenApi;

using Swashbuckle.AspNetCore.SwaggerGen;


namespace Selravo.Historian.Domain;


public class TagsDocumentFilter : IDocumentFilter
{
    public void Apply(
        OpenApiDocument swaggerDoc,
        DocumentFilterContext context
    )
    {
        swaggerDoc.Tags =
            new HashSet<OpenApiTag>
            {
                new()
                {
                    Name = "Datasets",
                },
                new()
                {
                    Name = "Tags",
                },
                new()
                {
                    Name = "Data",
                }
            };
    }
}
