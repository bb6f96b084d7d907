/*
 * Registers certificate routes under /api/certificates. An anonymous GET builds a download URL
 * from the query's ShortLived and Format and redirects to it. Only when configuration enables
 * auth, a POST limited to the ApiAdministratorAccess policy copies the request body into a
 * generation command and sends it through MediatR. Also holds a helper over comma-separated
 * strings.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Pulse.Application.Certificates;
using Selravo.Pulse.Auth;

namespace Selravo.Pulse
{
	public static partial class PulseEndpoints
	{
		public static IEndpointRouteBuilder MapCertificates(this IEndpointRouteBuilder builder, IConfiguration configuration)
		{
			var group = builder.MapGroup("/api/certificates");
			
			group.MapGet("/", async (HttpContext httpContext, [FromServices] ISender sender, [AsParameters] ExportQuery query, CancellationToken cancellationToken) =>
			{
				var url = sender.GetDownloadUrl(new DownloadCertificateQuery
				{
					ShortLived = query.ShortLived,
					Format = query.Format,
				});
				// Temporary redirect. With preserveMethod false, the client does not have to reuse
				// the original method on the new URL.
				return Results.Redirect(url, permanent: false, preserveMethod: false);
			}).AllowAnonymous()
			  .Produces<FileResult>(200)
			  .Produces(404)
			  .WithSummary("Download current certificate. Anonymous access returns public cert (CER) only; an API administrator's token (PulseAdmin audience) gets the full certificate in the requested format.")
			  .ExcludeFromDescription()
			  .WithTags("Certificates");
			
			
			// When auth is disabled the POST route is never mapped, so certificate generation has
			// no HTTP endpoint.
			if (configuration.IsAuthEnabled())
			{
				// requires authentication
				group.MapPost("/", async ([FromBody] GenerateCertificateRequest request, [FromServices] ISender sender, CancellationToken cancellationToken) =>
				{
					var command = new GenerateCertificateCommand
					{
						RenewedBy = request.RenewedBy,
						RenewalReason = request.RenewalReason,
						ValidDays = request.ValidDays
					};
					
					var result = await sender.Send(command, cancellationToken);
                    
					return Results.Ok(result);
				}).RequireAuthorization("ApiAdministratorAccess")
				  .Accepts<GenerateCertificateRequest>("application/json")
				  .Produces<PulseCertificateInfo>(200)
				  .WithSummary("Generate a new certificate")
				  .ExcludeFromDescription()
				  .WithTags("Certificates");
			}

			return builder;
		}

		private static string TemporaryFluentButtonFix(string provider)
		{
			var provs = provider.Split(',');
			// Returns the first value that appears exactly twice, for example "a,b,a" gives "a".
			// First throws InvalidOperationException when no value appears exactly twice.
			return provs.GroupBy(p => p).Where(g => g.Count() == 2).Select(g => g.Key).First();
		}
	}
}
