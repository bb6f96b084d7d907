namespace Selravo.Atlas.Presentation.API.DTOs;

/// <summary>Inbound payload for creating or updating a saved view.</summary>
public record CreateViewRequest(string Name, string Cypher);

/// <inheritdoc cref="CreateViewRequest"/>
public record UpdateViewRequest(string Name, string Cypher);
