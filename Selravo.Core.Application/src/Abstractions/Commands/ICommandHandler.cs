/*
 * MediatR handler contracts that tie each command type to the Result it answers with.
 */
using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Core.Application.Abstractions.Commands;

public interface ICommandHandler<in TCommand> : IRequestHandler<TCommand, Result>
    where TCommand : ICommand;

/// <summary>
/// The constraint makes TResponse the same answer type the command itself declares.
/// </summary>
public interface ICommandHandler<in TCommand, TResponse> : IRequestHandler<TCommand, Result<TResponse>>
    where TCommand : ICommand<TResponse>;
