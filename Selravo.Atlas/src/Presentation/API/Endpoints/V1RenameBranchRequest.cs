namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>Body for renaming a branch.</summary>
public record V1RenameBranchRequest(string NewName);
