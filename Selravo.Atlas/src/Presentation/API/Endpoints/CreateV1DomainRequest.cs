using Selravo.Atlas.Application.Domains;

namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>
/// camelCase create-domain request (name, branch, libraries, description) → internal
/// <see cref="CreateDomainCommand"/>.
/// </summary>
public sealed record CreateV1DomainRequest(
    string name,
    string? branch = null,
    IReadOnlyList<string>? libraries = null,
    string? description = null)
{
    /// <summary>
    /// CreatedBy is left null because the request body never carries an author; the endpoint fills
    /// it in.
    /// </summary>
    public CreateDomainCommand ToCommand() =>
        new(name, branch, CreatedBy: null, description, libraries);
}
