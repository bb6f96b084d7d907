/*
 * Checks search requests: page size and metadata filters are optional, but when given they must be
 * in range and well formed.
 */
using FluentValidation;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

internal sealed class SourceSearchRequestValidator : AbstractValidator<SourceSearchRequest>
{
    public SourceSearchRequestValidator ()
    {
        // A null PageSize skips the check; 1 and 200 pass, 0 and 201 fail.
        RuleFor (x => x.PageSize)
            .InclusiveBetween (1, 200).WithMessage ("PageSize must be between 1 and 200.")
            .When (x => x.PageSize.HasValue);

        // Null is accepted, but an empty list is refused.
        RuleFor (x => x.MetadataFilters)
            .Must (f => f == null || f.Count > 0).WithMessage ("MetadataFilters, if provided, must contain at least one filter.");

        // Each filter needs a non-empty key and an Operator that is a defined enum value.
        RuleForEach (x => x.MetadataFilters).ChildRules (f =>
                                    {
                                        f.RuleFor (mf => mf.Key).NotEmpty ();
                                        f.RuleFor (mf => mf.Operator).IsInEnum ().WithMessage ("MetadataFilter.Operator is not a supported operator.");
                                    })
                                    .When (x => x.MetadataFilters is not null);
    }
}
