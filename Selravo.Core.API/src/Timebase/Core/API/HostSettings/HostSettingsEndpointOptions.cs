using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// How <see cref="HostSettingsEndpoints.MapHostSettingsEndpoints{THostSettings}"/> maps the host
/// settings schema, read and save routes.
/// </summary>
public sealed class HostSettingsEndpointOptions
{
    /// <summary>Route the three endpoints hang under; <c>/schema</c> is appended for the schema.</summary>
    public string RoutePrefix { get; set; } = "/host/settings";

    /// <summary>Prepended to the endpoint names, so two mappings in one host keep unique names.</summary>
    public string EndpointNamePrefix { get; set; } = "";

    /// <summary>The product as named in the save route's "not writable" message.</summary>
    public string ProductNoun { get; set; } = "host";

    /// <summary>
    /// Whether the routes require an authenticated caller. Replaced for the reads by
    /// <see cref="ConfigureReadAuthorization"/> and for the save by <see cref="WriteGate"/>.
    /// </summary>
    public bool RequireAuthorization { get; set; } = true;

    /// <summary>Applied to the schema and read routes instead of <see cref="RequireAuthorization"/>.</summary>
    public Action<RouteHandlerBuilder>? ConfigureReadAuthorization { get; set; }

    /// <summary>
    /// Runs before each save: a result is sent instead of saving; null lets the save proceed.
    /// </summary>
    public Func<HttpContext, IResult?>? WriteGate { get; set; }

    /// <summary>Whether the routes stay out of the OpenAPI description.</summary>
    public bool ExcludeFromSwagger { get; set; }
}
