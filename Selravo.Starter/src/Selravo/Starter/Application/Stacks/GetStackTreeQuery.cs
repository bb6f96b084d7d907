/*
 * Declares the request for the stack tree, answered as a read-only StackNode list.
 */
using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Starter.Application.Stacks;

public sealed record GetStackTreeQuery() : IRequest<Result<IReadOnlyList<StackNode>>>;
