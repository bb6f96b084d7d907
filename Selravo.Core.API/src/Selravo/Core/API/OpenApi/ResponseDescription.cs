namespace Selravo.Core.API.OpenApi;

/// <summary>
/// One declared response for an endpoint: its status code and the plain-language
/// <c>Description</c> the generated spec should carry.
///
/// See <see cref="ResponseDescriptionExtensions"/> and
/// <see cref="ResponseDescriptionOperationTransformer"/>.
/// </summary>
public sealed record ResponseDescription(int StatusCode, string Description);
