using System.Text.Json;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Explorer.Infrastructure.Agent;

/// <summary>
/// Sends the agent tools' commands through the mediator, each in its own DI scope (the tool
/// providers are singletons), and turns the outcome into the text handed back to the agent.
/// A failed Result becomes an <c>ERROR:</c> line; a request with a registered validator is
/// validated first, the same checks the UI's endpoints run.
/// </summary>
internal sealed class ExplorerAgentCommandDispatcher(IServiceScopeFactory scopeFactory)
{
    public async Task<string> ValidateAndDispatchAsync<TRequest, TValue>(
        TRequest request,
        Func<TRequest, IRequest<Result<TValue>>> toCommand,
        Func<TValue, string> onSuccess)
    {
        using var scope = scopeFactory.CreateScope();
        if (await ValidateAsync(scope.ServiceProvider, request) is { } invalid)
            return invalid;

        var result = await scope.ServiceProvider.GetRequiredService<ISender>().Send(toCommand(request));
        return result.IsSuccess ? onSuccess(result.Value!) : Failure(result.Error);
    }

    public async Task<string> ValidateAndDispatchAsync<TRequest>(
        TRequest request,
        Func<TRequest, IRequest<Result>> toCommand,
        Func<string> onSuccess)
    {
        using var scope = scopeFactory.CreateScope();
        if (await ValidateAsync(scope.ServiceProvider, request) is { } invalid)
            return invalid;

        var result = await scope.ServiceProvider.GetRequiredService<ISender>().Send(toCommand(request));
        return result.IsSuccess ? onSuccess() : Failure(result.Error);
    }

    public async Task<string> DispatchAsync(IRequest<Result> command, Func<string> onSuccess)
    {
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ISender>().Send(command);
        return result.IsSuccess ? onSuccess() : Failure(result.Error);
    }

    public async Task<string> DispatchAsync<TValue>(IRequest<Result<TValue>> command, Func<TValue, string> onSuccess)
    {
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ISender>().Send(command);
        return result.IsSuccess ? onSuccess(result.Value!) : Failure(result.Error);
    }

    private static string Failure(Error error) => $"ERROR: {error.Message}";

    /// <summary>
    /// Null when the request passes or no validator is registered for it; otherwise the failures,
    /// grouped by property as the endpoints' validation problem groups them.
    /// </summary>
    private static async Task<string?> ValidateAsync<TRequest>(IServiceProvider services, TRequest request)
    {
        if (services.GetService<IValidator<TRequest>>() is not { } validator)
            return null;

        var validation = await validator.ValidateAsync(request);
        if (validation.IsValid)
            return null;

        var errors = validation.Errors
            .GroupBy(e => e.PropertyName)
            .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray());
        return JsonSerializer.Serialize(new { error = "Validation failed.", errors });
    }
}
