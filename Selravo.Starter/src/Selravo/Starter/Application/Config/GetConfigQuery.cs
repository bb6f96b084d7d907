/*
 * Request for the stored services config as raw JSON text.
 */
using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Starter.Application.Config;

public sealed record GetConfigQuery : IRequest<Result<string>>;
