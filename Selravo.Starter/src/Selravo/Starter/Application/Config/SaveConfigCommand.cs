/*
 * Carries raw JSON text to be validated and saved as services config.
 */
using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Starter.Application.Config;

public sealed record SaveConfigCommand(string Json) : IRequest<Result>;
