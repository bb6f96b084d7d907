using FluentValidation;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

/// <summary>
/// A folder path needs at least one segment; the segments themselves are checked where the path is
/// split.
/// </summary>
internal sealed class AddFolderRequestValidator : AbstractValidator<AddFolderRequest>
{
    public AddFolderRequestValidator ()
    {
        RuleFor (x => x.Path)
            .Must (path => !string.IsNullOrWhiteSpace (path) && path.Split ('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length > 0)
            .WithMessage ("Path must not be empty.");
    }
}
