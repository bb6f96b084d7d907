/*
 * MediatR handler contract for queries; TResponse must match the answer type the query declares.
 */
using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Core.Application.Abstractions.Queries;

public interface IQueryHandler<in TQuery, TResponse> : IRequestHandler<TQuery, Result<TResponse>>
    where TQuery : IQuery<TResponse>;
