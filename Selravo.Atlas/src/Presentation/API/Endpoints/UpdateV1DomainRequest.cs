namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>
/// PUT body for updating a domain's editable metadata (description). The domain name is immutable,
/// so it is not part of the body.
/// </summary>
public sealed record UpdateV1DomainRequest(string description);
