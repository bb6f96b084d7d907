using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Core.Application.Abstractions.Commands;

/// <summary>A request that changes state and answers with a <see cref="Result"/>.</summary>
public interface ICommand : IRequest<Result>;

/// <summary>A request that changes state and answers with a value or an error.</summary>
public interface ICommand<TResponse> : IRequest<Result<TResponse>>;
