/*
 * Registers the admin UI endpoints for viewing, downloading and generating certificates. The
 * status route is always mapped, but the download and generate routes are added only if
 * auto-management is enabled when mapping runs. Download handlers send an export query through the
 * mediator. They return the bytes as a file whose content type and name come from one format
 * table, and turn failures into HTTP results through the error's own mapping. The status view
 * checks the auto-manage flag again on each request and does not touch the certificate services
 * when it is off.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MediatR;
using Selravo.Pulse.Application.Certificates;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Services.Certificates;

namespace Selravo.Pulse.App;

public static class AppCertificatesEndpoints
{
    public static IEndpointRouteBuilder MapAppCertificates(this IEndpointRouteBuilder group, IConfiguration configuration)
    {
        group.MapGet(
                "/certificates",
                ([FromServices] IPulseCertificateService certificateService, [FromServices] IPulseRootCAService rootCaService, [FromServices] IConfiguration configuration) =>
                {
                    // Resolves IConfiguration from services on each request, so the flag is read
                    // when the request arrives, not when routes are mapped.
                    var model = ReadCertificates(certificateService, rootCaService, configuration);
                    return Results.Ok(model);
                })
            .ExcludeFromDescription()
            .RequireAuthorization("UiAdministratorAccess");

        // Checked once while routes are built, so turning auto-management on later adds no
        // download or generate routes until mapping runs again.
        var autoManaged = configuration.IsAutoManageEnabled();

        if (autoManaged)
        {
            // Certificate and Root CA download endpoints (only if auto-manage enabled)
            group.MapAppCertificateDownloads();

            // Certificate generation endpoint
            group.MapAppCertificateGenerate();
        }

        return group;
    }

    private static IEndpointRouteBuilder MapAppCertificateDownloads(this IEndpointRouteBuilder group)
    {
        // Only the cer and root cer downloads accept the broader UiAccess policy; the pfx and pem
        // downloads below require UiAdministratorAccess.
        group.MapGet(
                "/certificates/download/cer",
                async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
                {
                    // The format string must match a key in DownloadMetadata, or the file metadata
                    // lookup throws after a successful export.
                    var result = await ExportAndStream(sender, "cer", cancellationToken);
                    return result;
                })
            .ExcludeFromDescription()
            .RequireAuthorization("UiAccess");

        group.MapGet(
                "/certificates/download/pfx",
                async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
                {
                    var result = await ExportAndStream(sender, "pfx", cancellationToken);
                    return result;
                })
            .ExcludeFromDescription()
            .RequireAuthorization("UiAdministratorAccess");

        group.MapGet(
                "/certificates/download/pem",
                async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
                {
                    var result = await ExportAndStream(sender, "pem", cancellationToken);
                    return result;
                })
            .ExcludeFromDescription()
            .RequireAuthorization("UiAdministratorAccess");

        group.MapGet(
                "/certificates/root/download/cer",
                ([FromServices] IPulseRootCAService rootCaService) =>
                {
                    // Takes the root certificate bytes straight from the service, without the
                    // mediator, so this route has no failure result to map.
                    var publicCertBytes = rootCaService.GetRootCAPublicCert();
                    var (contentType, fileName) = DownloadMetadata("cer-root");
                    return Results.File(publicCertBytes, contentType, fileName);
                })
            .ExcludeFromDescription()
            .RequireAuthorization("UiAccess");

        return group;
    }

    private static IEndpointRouteBuilder MapAppCertificateGenerate(this IEndpointRouteBuilder group)
    {
        group.MapPost(
                "/certificates/generate",
                async (
                    [FromBody] GenerateCertificateRequest request,
                    [FromServices] ISender sender,
                    CancellationToken cancellationToken) =>
                {
                    // A successful result returns its value as 200 OK; failures go through the
                    // error's own HTTP mapping.
                    var result = await sender.Send(new GenerateCertificateCommand(request), cancellationToken);
                    return result.IsSuccess
                        ? Results.Ok(result.Value)
                        : result.Error.ToHttpResult();
                })
            .ExcludeFromDescription()
            .RequireAuthorization("UiAdministratorAccess");

        return group;
    }

    private static async Task<IResult> ExportAndStream(ISender sender, string format, CancellationToken cancellationToken)
    {
        var result = await sender.Send(new ExportCertificateQuery(format), cancellationToken);

        // Returning here means a failed export never reaches DownloadMetadata and produces no
        // file.
        if (!result.IsSuccess)
        {
            return result.Error.ToHttpResult();
        }

        var (contentType, fileName) = DownloadMetadata(format);
        return Results.File(result.Value, contentType, fileName);
    }

    /// <summary>
    /// Maps a format key to its content type and download name, for example "pfx" gives
    /// application/x-pkcs12 and pulse-certificate.pfx. "cer-root" is used only by the root CA
    /// route, and any other key throws ArgumentOutOfRangeException.
    /// </summary>
    private static (string ContentType, string FileName) DownloadMetadata(string format)
        => format switch
        {
            "cer" => ("application/x-x509-ca-cert", "pulse-certificate.cer"),
            "pem" => ("application/x-pem-file", "pulse-certificate.pem"),
            "pfx" => ("application/x-pkcs12", "pulse-certificate.pfx"),
            "cer-root" => ("application/x-x509-ca-cert", "pulse-ca.cer"),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unsupported certificate download format")
        };

    /// <summary>
    /// Internal, so callers outside this class can build the same view model that the status
    /// endpoint returns.
    /// </summary>
    internal static CertificatesViewModel ReadCertificates(
        IPulseCertificateService certificateService,
        IPulseRootCAService rootCaService,
        IConfiguration configuration)
    {
        var autoManaged = configuration.IsAutoManageEnabled();

        if (!autoManaged)
        {
            // When auto-management is off, both certificates are null and the flag is false, and
            // neither service is called.
            return new CertificatesViewModel(null, null, false);
        }

        var uiCertificate = certificateService.GetCurrentCertificate();
        // The root CA is passed through CertificateInfoMapper, while the UI certificate is used
        // exactly as the service returns it.
        var rootCertificate = CertificateInfoMapper.Map(rootCaService.GetRootCA());

        return new CertificatesViewModel(uiCertificate, rootCertificate, true);
    }
}
