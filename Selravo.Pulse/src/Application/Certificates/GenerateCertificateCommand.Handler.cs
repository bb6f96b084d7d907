/*
 * Turns a certificate-generation command into a Result by handing its Request to
 * IPulseCertificateService and wrapping the returned PulseCertificateInfo. Exceptions from the
 * service do not propagate. An ArgumentException becomes an invalid-name error, and any other
 * exception becomes a not-created error. The request class supplies defaults for every field it
 * initialises, and the info class labels its fields with display names.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Services.Certificates;

namespace Selravo.Pulse.Application.Certificates;

internal sealed class GenerateCertificateCommandHandler(IPulseCertificateService service)
     : ICommandHandler<GenerateCertificateCommand, PulseCertificateInfo>
{
    /// <summary>
    /// This entity label is passed to every Error factory call, so each failure names the
    /// certificate entity.
    /// </summary>
    private const string Entity = "Certificate";

    private readonly IPulseCertificateService _service = service;

    public async Task<Result<PulseCertificateInfo>> Handle(GenerateCertificateCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _service.GenerateCertificateAsync(request.Request);
            return Result.Success(result);
        }
        catch (ArgumentException ex)
        {
            // Any ArgumentException from the service, whichever argument it concerns, is reported
            // through the invalid-name error carrying its message.
            return Result.Failure<PulseCertificateInfo>(Error.EntityInvalidName(Entity, ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure<PulseCertificateInfo>(Error.EntityNotCreated(Entity, Entity, ex.Message));
        }
        catch (Exception ex)
        {
            // Every other exception produces the same not-created error as
            // InvalidOperationException, so callers cannot tell the two apart by error kind.
            return Result.Failure<PulseCertificateInfo>(Error.EntityNotCreated(Entity, Entity, ex.Message));
        }
    }
}

public class GenerateCertificateRequest
{
    [Required]
    public string CommonName { get; set; } = "Selravo Certificate";
    public string? Organization { get; set; }
    public string? OrganizationalUnit { get; set; }
    public string? Country { get; set; }
    public string? State { get; set; }
    public string? Locality { get; set; }
    public int ValidityDays { get; set; } = 365;
    /// <summary>
    /// If the caller changes nothing, these defaults give a 365-day certificate covering localhost
    /// and the loopback address.
    /// </summary>
    public string[] DnsNames { get; set; } = ["localhost", "127.0.0.1"];
    public string? Password { get; set; }
}

public class PulseCertificateInfo
{
    [Display(Name = "Subject")]
    public string Subject { get; set; } = string.Empty;

    [Display(Name = "Issuer")]
    public string Issuer { get; set; } = string.Empty;

    [Display(Name = "Valid From")]
    public DateTime NotBefore { get; set; }

    [Display(Name = "Valid Until")]
    public DateTime NotAfter { get; set; }

    [Display(Name = "Serial Number")]
    public string SerialNumber { get; set; } = string.Empty;

    [Display(Name = "Thumbprint")]
    public string Thumbprint { get; set; } = string.Empty;

    [Display(Name = "DNS Names")]
    public string[] DnsNames { get; set; } = [];

    [Display(Name = "Status")]
    public bool IsValid { get; set; }

    [Display(Name = "Days Until Expiration")]
    public int DaysUntilExpiration { get; set; }

    [Display(Name = "Trust Store")]
    public bool IsInstalledInTrustStore { get; set; }
}
