using System.Collections.Generic;

namespace Selravo.Bridge.IETF.Http;

/// <summary>One HTTP request to send. The unit the sender produces and the unit tests assert on.</summary>
internal readonly record struct HttpEgressRequest(
    string                       Url,
    string                       Method,
    byte[]?                      Body,
    string?                      ContentType,
    IReadOnlyDictionary<string, string>? Headers);
