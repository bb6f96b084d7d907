namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>Body for adding a library import: the sibling library to import.</summary>
public record AddV1ImportRequest(string Library);
