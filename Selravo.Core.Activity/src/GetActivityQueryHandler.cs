/*
 * Answers GetActivityQuery by handing its count, unvalidated, to the registered activity reader
 * and returning the reader's list.
 */
using MediatR;

namespace Selravo.Core.Activity;

public sealed class GetActivityQueryHandler(IActivityReader reader)
    : IRequestHandler<GetActivityQuery, IReadOnlyList<ActivityEvent>>
{
    public Task<IReadOnlyList<ActivityEvent>> Handle(GetActivityQuery request, CancellationToken cancellationToken) =>
        reader.GetAsync(request.Count, cancellationToken);
}
