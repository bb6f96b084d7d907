/*
 * Requires a folder name and, when a parent id is given, that the id resolves to an existing
 * folder through the provider.
 */
using FluentValidation;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

internal sealed class UpdateFolderRequestValidator : AbstractValidator<UpdateFolderRequest>
{
    public UpdateFolderRequestValidator (VisualConfigurationProvider provider)
    {
        RuleFor (x => x.Name)
            .NotEmpty ().WithMessage ("Name must not be empty.");

        RuleFor (x => x.ParentId)
            .MustAsync (async (parentId, ct) =>
            {
                if (parentId is null)
                {
                    return true;
                }

                Folder? parent = await provider.GetFolderAsync (parentId, ct);
                return parent is not null;
            })
            .WithMessage ("ParentId does not reference an existing folder.");
    }
}
