/*
 * Declares a command carrying a certificate generation request whose handler returns certificate
 * info.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Services.Certificates;

namespace Selravo.Pulse.Application.Certificates;

public record GenerateCertificateCommand(GenerateCertificateRequest Request)
    : ICommand<PulseCertificateInfo>;
