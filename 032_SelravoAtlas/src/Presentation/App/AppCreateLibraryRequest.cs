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
    /// Author is always null here; the request body gives the client no way to set it.
    /// </summary>
    public CreateLibraryCommand ToCommand()
        => new(Name, Dependencies, Author: null, Description, Branch);
}
