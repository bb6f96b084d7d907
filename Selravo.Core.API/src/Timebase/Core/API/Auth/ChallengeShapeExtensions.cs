/*
 * Registers NonNavigationChallengeResultHandler as a singleton
 * IAuthorizationMiddlewareResultHandler, which the authorization middleware uses to turn
 * authorization outcomes into responses.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Core.API.Auth;

public static class ChallengeShapeExtensions
{
    public static IServiceCollection AddSelravoChallengeShape(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, NonNavigationChallengeResultHandler>();
        return services;
    }
}
