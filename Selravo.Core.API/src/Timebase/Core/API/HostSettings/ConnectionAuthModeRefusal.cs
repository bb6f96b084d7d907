using Microsoft.AspNetCore.Http;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// A request refused because a connection auth-mode field names none of the modes.
/// </summary>
/// <param name="Message">Why the request was refused, ready to forward as-is.</param>
/// <param name="Field">The dotted path of the refused field, as the request spelt it (e.g. <c>Auth.Mode</c>).</param>
public sealed record ConnectionAuthModeRefusal(string Message, string Field)
{
    /// <summary>
    /// The <c>400</c> for this refusal, in the same <c>{ error, field }</c> shape as
    /// <see cref="SecretUpdate.MovedIdentityProviderResult"/>; <paramref name="fieldPrefix"/> places the field
    /// inside the request body (e.g. <c>details.</c>).
    /// </summary>
    public IResult ToResult(string fieldPrefix) => Results.BadRequest(
        new
        {
            error = Message,
            field = fieldPrefix + Field,
        });
}
