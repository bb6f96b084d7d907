using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.IETF.Http;

/// <summary>How the rowset is shaped into a request body.</summary>
public enum HttpBodyFormat
{
    /// <summary>A JSON array of the rows. The usual choice.</summary>
    Json,

    /// <summary>Newline-delimited JSON - one object per line.</summary>
    JsonLines,

    /// <summary>InfluxDB line protocol - for an InfluxDB v1/v2/v3 write endpoint.</summary>
    InfluxLineProtocol,
}

/// <summary>How a rowset is split across HTTP requests.</summary>
public enum HttpBatchMode
{
    /// <summary>One request carrying the whole rowset.</summary>
    SingleRequest,

    /// <summary>One request per row - for endpoints that accept only a single object, never a rowset.</summary>
    RequestPerRow,
}

/// <summary>
/// Which credential type the instance authenticates with.
/// </summary>
public enum HttpEgressAuthType
{
    /// <summary>No credential is sent.</summary>
    None,

    /// <summary>Sends 'Authorization: Bearer &lt;token&gt;'.</summary>
    Bearer,

    /// <summary>Sends an 'Authorization: Basic' credential built from a username and password.</summary>
    Basic,

    /// <summary>Sends a value in a name you configure, e.g. 'X-Api-Key'.</summary>
    ApiKey,

    /// <summary>
    /// Fetches an access token from <see cref="HttpEgressOptions.OAuthTokenEndpoint"/> and
    /// sends it as 'Authorization: Bearer'.
    /// </summary>
    OAuth2ClientCredentials,
}
