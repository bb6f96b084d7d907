using System.Security.Claims;

namespace Selravo.Core.API.Auth
{
    /// <summary>
    /// The policy names used throughout the API.
    /// </summary>
    public static class AuthPolicies
    {
        public const string ApiAccess = "ApiAccess";
        public const string UiAccess = "UiAccess";
        public const string UiAdministratorAccess = "UiAdministratorAccess";
        /// <summary>
        /// Declared here for other code to register; AddSelravoAuth only registers the first
        /// three.
        /// </summary>
        public const string HubAccess = "HubAccess";
        public const string McpWriteAccess = "McpWriteAccess";

        /// Administration of the serving product through the API.
        public const string ApiAdministratorAccess = "ApiAdministratorAccess";
    }
}
