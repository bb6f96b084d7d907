/*
 * Holds the problem-details type URIs that the V1 HTTP routers use. Each URI is the shared prefix
 * followed by a short kebab-case slug, so changing AtlasPrefix moves them all. Because these are
 * const, their values are compiled into the code that uses them.
 */
using Selravo.Atlas.Infrastructure.Sessions;

namespace Selravo.Atlas.Presentation.API.V1;

/// <summary>
/// Problem-details <c>type</c> URIs for the HTTP-facing V1 routers.
/// </summary>
public static class V1ProblemTypes
{
    /// <summary>
    /// The trailing slash lets each slug be appended directly; for example, NotFound becomes this
    /// prefix followed by not-found.
    /// </summary>
    public const string AtlasPrefix = "https://problems.example/errors/";

    public const string NotFound = AtlasPrefix + "not-found";
    public const string InvalidRequest = AtlasPrefix + "invalid-request";
    public const string Conflict = AtlasPrefix + "conflict";
    public const string DeleteBlocked = AtlasPrefix + "delete-blocked";
    public const string Unauthorized = AtlasPrefix + "unauthorized";
    public const string Forbidden = AtlasPrefix + "forbidden";
    public const string InternalError = AtlasPrefix + "internal-error";
    public const string ValidationFailed = AtlasPrefix + "validation-failed";
    public const string PublishConflict = AtlasPrefix + "publish-conflict";
}
