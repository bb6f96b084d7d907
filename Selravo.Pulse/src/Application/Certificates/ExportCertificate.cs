/*
 * Handles the certificate export query by asking the certificate service for the bytes in the
 * requested format, which defaults to "pfx". Each exception the service throws becomes a failed
 * Result instead of propagating to the caller.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Services.Certificates;

namespace Selravo.Pulse.Application.Certificates;

/// <summary>
///     Read-only query that exports the Pulse certificate in the requested format.
/// </summary>
public record ExportCertificateQuery(string Format = "pfx") : IQuery<byte[]>;

internal sealed class ExportCertificateQueryHandler : IQueryHandler<ExportCertificateQuery, byte[]>
{
    private const string Entity = "Certificate";
    private readonly IPulseCertificateService _service;

    public ExportCertificateQueryHandler(IPulseCertificateService service)
    {
        _service = service;
    }

    public async Task<Result<byte[]>> Handle(ExportCertificateQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await _service.ExportCertificateAsync(request.Format);
            return Result.Success(bytes);
        }
        catch (FileNotFoundException fnfEx)
        {
            // A missing file and an invalid operation are both reported as the certificate not
            // being found, with the exception message as the detail.
            return Result.Failure<byte[]>(Error.EntityNotFound(Entity, fnfEx.Message));
        }
        catch (InvalidOperationException invOpEx)
        {
            return Result.Failure<byte[]>(Error.EntityNotFound(Entity, invOpEx.Message));
        }
        catch (ArgumentException argEx)
        {
            // Subclasses of ArgumentException, such as ArgumentNullException, also land here as an
            // invalid-name error. Only exceptions that none of the earlier clauses match reach the
            // general catch below.
            return Result.Failure<byte[]>(Error.EntityInvalidName(Entity, argEx.Message));
        }
        catch (Exception ex)
        {
            return Result.Failure<byte[]>(new Error(Error.InternalError.Key, ex.Message, ErrorType.InternalError));
        }
    }
}
