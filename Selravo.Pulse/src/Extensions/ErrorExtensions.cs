using Microsoft.AspNetCore.Http;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Extensions;

/// <summary>
/// Pulse's endpoints turn a failed <see cref="Error"/> into its HTTP response through the shared
/// mapping of <see cref="Selravo.Core.API.Errors.ErrorExtensions"/>, so every service answers an
/// error type with the same status.
/// </summary>
public static class ErrorExtensions
{
    public static IResult ToHttpResult(this Error error) =>
        Selravo.Core.API.Errors.ErrorExtensions.ToHttpResult(error);
}
