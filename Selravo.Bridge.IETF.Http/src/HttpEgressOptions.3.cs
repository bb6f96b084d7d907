namespace Selravo.Bridge.IETF.Http;

public enum HttpEgressAuthType
{
    None = 0,
    Bearer = 1,
    Basic = 2,
    ApiKey = 3,
    OAuth2ClientCredentials = 4,
}

/// <summary>
/// Encoding of a request signature's bytes when signing is enabled.
/// </summary>
public enum HttpSignatureEncoding { Hex = 0, Base64 = 1 }

/// <summary>
/// None disables request signing; other members name the HMAC hash.
/// </summary>
public enum HttpSigningAlgorithm { None = 0, HmacSha256 = 1, HmacSha512 = 2 }

/// <summary>
/// How a batch of rows is serialised into the request body.
/// </summary>
public enum HttpBodyFormat
{
    /// <summary>A JSON array of row objects.</summary>
    Json = 0,
    /// <summary>
    /// NDJSON — one row object per line.
    /// </summary>
    JsonLines = 1,
    /// <summary>
    /// InfluxDB line protocol. The subscription's tag properties become tags and the other columns
    /// become fields.
    /// </summary>
    InfluxLineProtocol = 2,
}

/// <summary>
/// How a batch groups into requests.
/// </summary>
public enum HttpBatchMode
{
    /// <summary>All rows in one request body.</summary>
    SingleRequest = 0,
    /// <summary>
    /// One request per row. The request URL is re-resolved per row against that row's instance.
    /// </summary>
    RequestPerRow = 1,
}
