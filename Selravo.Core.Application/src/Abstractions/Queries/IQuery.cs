using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Core.Application.Abstractions.Queries;

/// <summary>A request that reads state and answers with a value or an error.</summary>
public interface IQuery<TResponse> : IRequest<Result<TResponse>>;
