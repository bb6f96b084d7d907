namespace Selravo.Core.API.Auth
{
    /// <summary>
    /// Authorization names for endpoints gated by who the caller is rather than by an API scope.
    /// </summary>
    public static class Roles
    {
        /// <summary>Any signed-in user of the UI.</summary>
        public const string User = AuthPolicies.UiAccess;
    }
}
