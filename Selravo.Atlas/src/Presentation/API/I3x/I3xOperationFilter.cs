/*
 * Swashbuckle operation filter that, only for the "i3x" document, copies endpoint summary and
 * description metadata onto each generated operation.
 */
using System.Linq;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Selravo.Atlas.Presentation.API.I3x;

internal sealed class I3xOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        if (context.DocumentName != "i3x")
            return;

        var metadata = context.ApiDescription.ActionDescriptor.EndpointMetadata;

        // LastOrDefault lets the last registered summary win; with none, the generated summary
        // stays.
        var summaryFromAttribute = metadata
            .OfType<IEndpointSummaryMetadata>()
            .LastOrDefault()?.Summary;

        if (summaryFromAttribute is not null)
            operation.Summary = summaryFromAttribute;

        // Assigned unconditionally, so the description becomes null without metadata.
        operation.Description = metadata
            .OfType<IEndpointDescriptionMetadata>()
            .LastOrDefault()?.Description;
    }
}
