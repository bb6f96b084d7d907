/*
 * Sorts connection failures into a refused or an unreachable plugin result. Credential or TLS
 * rejection counts as refused; anything else counts as unreachable.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Abstractions
{
    public static class HttpConnectionFailure
    {
        public static PluginConnectionResult Classify(Exception failure)
        {
            string detail = PluginFailure.Describe(failure);
            // Refused if TlsRejection finds a TLS rejection, or if any exception yielded by
            // ExceptionChain.Walk is an HttpRequestException with status 401 or 403.
            bool refused = TlsRejection.IsIn(failure)
                           || ExceptionChain.Walk(failure).Any(e => e is HttpRequestException
                               {
                                   StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                               });
            return refused
                ? PluginConnectionResult.Refused(detail)
                : PluginConnectionResult.Unreachable(detail);
        }

        public static PluginConnectionResult Classify(HttpStatusCode status, string what)
        {
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return PluginConnectionResult.Refused($"{what} refused the credentials ({(int)status} {status}).");
            }

            // Example: status 503 with what set to "Gateway" gives "Gateway answered 503
            // ServiceUnavailable."
            return PluginConnectionResult.Unreachable($"{what} answered {(int)status} {status}.");
        }
    }
}
