using Selravo.Atlas.Application.Libraries;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Request body for creating a user library in the application server. Only the
/// name is required; anything left unset is passed on as null.
/// </summary>
public record AppCreateLibraryRequest(
    string Name,
    string[]? Dependencies = null,
    string? Description = null,
    string? Branch = null)
{
    /// <summary>
    /// Content and CreatedBy are always null here; the request body gives the client no way to
    /// set them.
    /// </summary>
    public CreateLibraryCommand ToCommand()
        => new(Name, Dependencies, Content: null, Description, Branch);
}
