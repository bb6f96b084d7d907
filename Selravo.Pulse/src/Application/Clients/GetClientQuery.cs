/*
 * Declares the query that asks for one client's ClientDto by its client id.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.Application.Clients;

public record GetClientQuery(string ClientId) : IQuery<ClientDto>;
