/*
 * Asks for up to Count activity events from the reader.
 */
using MediatR;

namespace Selravo.Core.Activity;

public sealed record GetActivityQuery(int Count) : IRequest<IReadOnlyList<ActivityEvent>>;
