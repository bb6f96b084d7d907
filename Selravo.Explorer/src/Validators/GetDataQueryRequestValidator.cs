using FluentValidation;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

/// <summary>
/// A data query names its items, a window whose start precedes its end, and a positive point count.
/// </summary>
internal sealed class GetDataQueryRequestValidator : AbstractValidator<GetDataQueryRequest>
{
    public GetDataQueryRequestValidator ()
    {
        RuleFor (x => x.ItemReferences)
            .NotNull ().WithMessage ("ItemReferences must be provided.");
        RuleFor (x => x.End)
            .GreaterThan (x => x.Start).WithMessage ("Start must precede End.");
        RuleFor (x => x.Points)
            .GreaterThan (0).WithMessage ("Points must be greater than 0.");
    }
}
