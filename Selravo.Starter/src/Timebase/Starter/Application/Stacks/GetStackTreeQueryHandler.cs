/*
 * Builds the stack tree by pairing the live process summaries from IService with the stored stack
 * records, then passing both to StackTreeBuilder. It always succeeds. The request's contents are
 * never read, so every query returns the same current snapshot.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Application.Processes;
using Selravo.Starter.Config.Migration;
using Selravo.Starter.Domain.Errors;

namespace Selravo.Starter.Application.Stacks;

internal sealed class GetStackTreeQueryHandler : IRequestHandler<GetStackTreeQuery, Result<IReadOnlyList<StackNode>>>
{
    private readonly ConfigService _configService;
    private readonly IService _service;

    public GetStackTreeQueryHandler(ConfigService configService, IService service)
    {
        _configService = configService;
        _service = service;
    }

    public Task<Result<IReadOnlyList<StackNode>>> Handle(GetStackTreeQuery request, CancellationToken cancellationToken)
    {
        var summaries = _service.GetProcessSummaries();
        var stacks = _configService.GetStackRecords();
        var tree = StackTreeBuilder.Build(summaries, stacks);
        return Task.FromResult(Result.Success(tree));
    }
}
