using FluentValidation;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

/// <summary>
/// A stats query names its items and a window whose start precedes its end.
/// </summary>
internal sealed class GetStatsQueryRequestValidator : AbstractValidator<GetStatsQueryRequest>
{
    public GetStatsQueryRequestValidator ()
    {
        RuleFor (x => x.ItemReferences)
            .NotNull ().WithMessage ("ItemReferences must be provided.");
        RuleFor (x => x.End)
            .GreaterThan (x => x.Start).WithMessage ("Start must precede End.");
    }
}
