using FluentValidation;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

/// <summary>
/// An export carries at least one table request (the gathered window spans all of them), each with
/// its items and a window whose start precedes its end.
/// </summary>
internal sealed class GetExportQueryRequestValidator : AbstractValidator<GetExportQueryRequest>
{
    public GetExportQueryRequestValidator ()
    {
        RuleFor (x => x.Headers)
            .NotNull ().WithMessage ("Headers must be provided.");
        RuleFor (x => x.Requests)
            .NotEmpty ().WithMessage ("Requests must contain at least one request.");
        RuleForEach (x => x.Requests).ChildRules (r =>
                                {
                                    r.RuleFor (q => q.ItemReferences).NotNull ().WithMessage ("ItemReferences must be provided.");
                                    r.RuleFor (q => q.End).GreaterThan (q => q.Start).WithMessage ("Start must precede End.");
                                })
                                .When (x => x.Requests is not null);
    }
}
