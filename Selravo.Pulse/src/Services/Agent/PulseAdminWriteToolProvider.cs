namespace Selravo.Pulse.Services.Agent;

using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediatR;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Gage;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Shared.Gage;

/// <summary>
/// The Gage write half of the admin tool surface: create, update and delete operations on
/// Gage client and user policies (rate/budget limits and per-principal model allow-lists),
/// reachable only with the <c>pulse:administrator</c> role.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why a separate provider from <see cref="PulseAdminReadToolProvider"/>.</b> This provider
/// carries the role marker and so is offered only to an administrator. Anyone else – including
/// a model that has been talked into trying one – gets no write tool to call.
/// </para>
/// <para>
/// <b>Why these mutations go through MediatR rather than the repository.</b> Writes through
/// <c>IPulse</c> skip the authorization <c>PipelineBehavior</c>, so an agent tool reaching a
/// write via the repository would act without any authorization check – i.e. it would mutate
/// as the host application itself, not as the administrator. Sending a Gage command through
/// MediatR runs the behavior.
/// </para>
/// <para>
/// <b>Scope seeding.</b> <see cref="SendCommand"/> opens its own scope off the
/// <see cref="IServiceScopeFactory"/> and resolves <see cref="ISender"/> from there for each
/// command.
/// </para>
/// <para>
/// The diff-and-reapply in the provider/model tools is deliberate: rather than grow a child
/// CRUD surface just for the agent, each model or provider change loads the existing provider
/// and re-sends it via <see cref="UpdateGageProviderCommand"/>, preserving the API key.
/// </para>
/// </remarks>
public sealed class PulseAdminWriteToolProvider : IToolProvider
{
    /// <summary>
    /// Must match the role the host checks before offering this provider's tools, so renaming it
    /// here alone changes who sees the write tools.
    /// </summary>
    private const string AdminRole = "pulse:administrator";

    /// <summary>The JSON options that accept a policy document off the agent's wire.</summary>
    private static readonly JsonSerializerOptions PolicyJsonOptions = new(JsonSerializerDefaults.Web)
    {
        // A metric's policy is written as its string name in a policy document.
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Only the factory is held, since the provider may outlive any one request scope; each tool
    /// call opens its own scope and disposes it when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public PulseAdminWriteToolProvider(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public string Name => nameof(PulseAdminWriteToolProvider);

    public string RequiredRole => AdminRole;

    /// <summary>
    /// Each tool is registered under a fixed name equal to its method name; the model calls by that
    /// name, so renaming a method without this string leaves the tool name unchanged.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(
            UpsertGageClientPolicy,
            name: "UpsertGageClientPolicy");

        yield return AIFunctionFactory.Create(
            DeleteGageClientPolicy,
            name: "DeleteGageClientPolicy");

        yield return AIFunctionFactory.Create(
            UpsertGageUserPolicy,
            name: "UpsertGageUserPolicy");

        yield return AIFunctionFactory.Create(
            DeleteGageUserPolicy,
            name: "DeleteGageUserPolicy");

        yield return AIFunctionFactory.Create(
            SetGageProviderEnabled,
            name: "SetGageProviderEnabled");

        yield return AIFunctionFactory.Create(
            SetGageModelEnabled,
            name: "SetGageModelEnabled");

        yield return AIFunctionFactory.Create(
            SetGageModelFallbackEnabled,
            name: "SetGageModelFallbackEnabled");

        yield return AIFunctionFactory.Create(
            SetGageDefaultModel,
            name: "SetGageDefaultModel");
    }

    [Description(
        "Create or update a Gage client policy (rate/budget limits and model allow-list) for a "
        + "client id, or the reserved [default] record. The policy is a JSON object matching "
        + "{\"metrics\":{\"<name>\":{\"limit\":<tokens>,\"window\":\"7.00:00:00\"|null,\"policy\":"
        + "\"Soft\"|\"Throttle\"|\"Block\"}},\"allowedModels\":[\"provider/model\"]}. A null window "
        + "is a static count; an empty allowedModels inherits the default. Confirm the change with "
        + "the user before calling.")]
    private async Task<string> UpsertGageClientPolicy(
        [Description("Client id the policy applies to, or [default] for the deployment default.")] string clientId,
        [Description("The policy as a JSON object (metrics + allowedModels).")] string policyJson)
    {
        // On a parse failure the error text goes back to the model as the tool result and no
        // command is sent.
        var policy = TryParsePolicy(policyJson, out var request, out var error);
        if (!policy)
        {
            return error;
        }

        // The null-forgiving operator is sound here because a true result from TryParsePolicy
        // always sets the request to a non-null value.
        var result = await SendCommand<GagePolicyDto>(
            new UpsertGageClientPolicyCommand(clientId, request!));

        return result.IsSuccess ? $"Gage client policy '{clientId}' saved." : $"ERROR: {result.Error.Message}";
    }

    [Description(
        "Delete a Gage client policy override by client id. The reserved [default] policy cannot be "
        + "deleted. Confirm the change with the user before calling.")]
    private async Task<string> DeleteGageClientPolicy(
        [Description("Client id whose policy override should be removed.")] string clientId)
    {
        // Refusing to delete the reserved [default] record is left to the command's handler; this
        // tool only relays its error message.
        var result = await SendCommand(new DeleteGageClientPolicyCommand(clientId));
        return result.IsSuccess ? $"Gage client policy '{clientId}' deleted." : $"ERROR: {result.Error.Message}";
    }

    [Description(
        "Create or update a Gage user policy (rate/budget limits and model allow-list) for a Pulse "
        + "user id, or the reserved [default] record. The policy is a JSON object matching "
        + "{\"metrics\":{\"<name>\":{\"limit\":<tokens>,\"window\":\"5:00:00\"|null,\"policy\":"
        + "\"Soft\"|\"Throttle\"|\"Block\"}},\"allowedModels\":[\"provider/model\"]}. A null window "
        + "is a static count; an empty allowedModels inherits the default. Confirm the change with "
        + "the user before calling.")]
    private async Task<string> UpsertGageUserPolicy(
        [Description("Pulse user id the policy applies to, or [default] for the deployment default.")] string userId,
        [Description("The policy as a JSON object (metrics + allowedModels).")] string policyJson)
    {
        var policy = TryParsePolicy(policyJson, out var request, out var error);
        if (!policy)
        {
            return error;
        }

        var result = await SendCommand<GagePolicyDto>(
            new UpsertGageUserPolicyCommand(userId, request!));

        return result.IsSuccess ? $"Gage user policy '{userId}' saved." : $"ERROR: {result.Error.Message}";
    }

    [Description(
        "Delete a Gage user policy override by user id. The reserved [default] policy cannot be "
        + "deleted. Confirm the change with the user before calling.")]
    private async Task<string> DeleteGageUserPolicy(
        [Description("Pulse user id whose policy override should be removed.")] string userId)
    {
        var result = await SendCommand(new DeleteGageUserPolicyCommand(userId));
        return result.IsSuccess ? $"Gage user policy '{userId}' deleted." : $"ERROR: {result.Error.Message}";
    }

    [Description(
        "Enable or disable a whole Gage provider (whether it can be resolved, called, and used as a "
        + "fallback). Preserves the provider's API key and all other configuration. Confirm the "
        + "change with the user before calling.")]
    private Task<string> SetGageProviderEnabled(
        [Description("Provider id, e.g. anthropic-prod.")] string providerId,
        [Description("true to enable the provider, false to disable it.")] bool enabled)
    {
        // A provider toggle rebuilds the full request from the stored provider and changes only
        // Enabled, so the API key and models are sent back exactly as loaded.
        return MutateProviderAsync(providerId, existing =>
        {
            var merged = ToRequest(existing) with { Enabled = enabled };
            return (merged, $"Gage provider '{providerId}' {(enabled ? "enabled" : "disabled")}.");
        });
    }

    [Description(
        "Enable or disable a single logical model on a Gage provider (whether that model can be "
        + "resolved and called). Preserves the provider's API key and every other model. Confirm "
        + "the change with the user before calling.")]
    private Task<string> SetGageModelEnabled(
        [Description("Provider id the model belongs to, e.g. anthropic-prod.")] string providerId,
        [Description("Logical model id (the second handle segment), e.g. fast.")] string modelId,
        [Description("true to enable the model, false to disable it.")] bool enabled)
    {
        return MutateProviderAsync(providerId, existing =>
        {
            // Checking for the model first stops the call from sending an unchanged provider and
            // then reporting success for a model that does not exist.
            if (!existing.Models.Any(m => m.Id == modelId))
            {
                return (null, $"ERROR: Gage provider '{providerId}' has no model '{modelId}'.");
            }

            // Only the matching model gets the change; every other model is copied across
            // unchanged, so the update does not drop or reset siblings.
            var merged = ToRequest(existing) with
            {
                Models = MapModels(existing, modelId, m => m with { Enabled = enabled }),
            };
            return (merged, $"Model '{modelId}' on Gage provider '{providerId}' {(enabled ? "enabled" : "disabled")}.");
        });
    }

    [Description(
        "Enable or disable cross-provider fallback participation for a single logical model on a "
        + "Gage provider. Preserves the provider's API key and every other model. Confirm the "
        + "change with the user before calling.")]
    private Task<string> SetGageModelFallbackEnabled(
        [Description("Provider id the model belongs to, e.g. anthropic-prod.")] string providerId,
        [Description("Logical model id (the second handle segment), e.g. fast.")] string modelId,
        [Description("true to let the model participate in fallback, false to exclude it.")] bool fallbackEnabled)
    {
        return MutateProviderAsync(providerId, existing =>
        {
            if (!existing.Models.Any(m => m.Id == modelId))
            {
                return (null, $"ERROR: Gage provider '{providerId}' has no model '{modelId}'.");
            }

            var merged = ToRequest(existing) with
            {
                Models = MapModels(existing, modelId, m => m with { FallbackEnabled = fallbackEnabled }),
            };
            return (merged, $"Fallback for model '{modelId}' on Gage provider '{providerId}' {(fallbackEnabled ? "enabled" : "disabled")}.");
        });
    }

    [Description(
        "Make one logical model the install-wide default Gage model - the model the reserved handle "
        + "'default' resolves to on every Gage-enabled host. Clears the default from every other "
        + "model, across all providers. The model and its provider must be enabled. Preserves the "
        + "provider's API key and every other model. Confirm the change with the user before "
        + "calling.")]
    private Task<string> SetGageDefaultModel(
        [Description("Provider id the model belongs to, e.g. anthropic-prod.")] string providerId,
        [Description("Logical model id (the second handle segment), e.g. fast.")] string modelId)
    {
        // Only this provider's models are rewritten here; clearing the default on other providers
        // and requiring the model and provider to be enabled are left to the update command's
        // handler.
        return MutateProviderAsync(providerId, existing =>
        {
            if (existing.Models.All(m => m.Id != modelId))
            {
                return (null, $"ERROR: Gage provider '{providerId}' has no model '{modelId}'.");
            }

            // Every model on the provider is rebuilt with IsDefault set only on the match. With
            // models fast and deep and modelId "deep", fast goes out false and deep true, whatever
            // they held before.
            var merged = ToRequest(existing) with
            {
                Models = existing.Models
                    .Select(m => new LogicalModelRequest(
                        m.Id,
                        m.DisplayName,
                        m.RealModelId,
                        m.FallbackEnabled,
                        m.Enabled,
                        IsDefault: m.Id == modelId))
                    .ToList(),
            };
            return (merged, $"Model '{providerId}/{modelId}' is now the default Gage model for this install.");
        });
    }

    // --- diff-and-reapply helpers ---------------------------------------------

    /// <summary>
    /// Loads the existing provider by id, applies the caller's transform to its current state,
    /// and sends the merged request through <see cref="UpdateGageProviderCommand"/> in one scope.
    /// A transform that returns no request short-circuits with its message.
    /// </summary>
    /// <remarks>
    /// The load runs directly against the repository rather than through MediatR.
    /// </remarks>
    private async Task<string> MutateProviderAsync(
        string providerId,
        Func<GageProvider, (GageProviderRequest? Merged, string SuccessMessage)> transform)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<IPulse>();
            // The read goes straight to the repository, while the write below goes through MediatR
            // so the authorization behavior runs on the mutation.
            var existing = await repository.GageProviders.GetAsync(providerId);
            if (existing is null)
            {
                return $"ERROR: No Gage provider '{providerId}' exists.";
            }

            var (merged, successMessage) = transform(existing);
            // A null request means the transform refused, and its message is an error text
            // returned without sending anything.
            if (merged is null)
            {
                return successMessage;
            }

            // The sender comes from the same scope as the repository, so the load and the update
            // share one scope's services.
            var sender = scope.ServiceProvider.GetRequiredService<ISender>();
            var result = await sender.Send(new UpdateGageProviderCommand(providerId, merged));
            return result.IsSuccess ? successMessage : $"ERROR: {result.Error.Message}";
        }
        catch (Exception exception)
        {
            // Any exception becomes an ERROR string so that a failing tool returns text to the
            // agent instead of throwing into the chat loop.
            return $"ERROR: {exception.Message}";
        }
    }

    /// <summary>
    /// Builds the write-shaped request from a loaded provider, carrying everything across
    /// unchanged.
    /// </summary>
    private static GageProviderRequest ToRequest(GageProvider provider)
    {
        return new GageProviderRequest(
            provider.Id,
            provider.DisplayName,
            provider.Wire,
            provider.Endpoint,
            provider.UpstreamPath,
            provider.ApiKey,
            provider.Enabled,
            [.. provider.Models.Select(m => new LogicalModelRequest(
                m.Id,
                m.DisplayName,
                m.RealModelId,
                m.FallbackEnabled,
                m.Enabled,
                m.IsDefault))]);
    }

    /// <summary>
    /// Maps the provider's logical models into write-shaped requests, applying <paramref name="change"/>
    /// to the model whose id is <paramref name="modelId"/>.
    /// </summary>
    private static IReadOnlyList<LogicalModelRequest> MapModels(
        GageProvider provider,
        string modelId,
        Func<LogicalModelRequest, LogicalModelRequest> change)
    {
        // The model list keeps the stored order, and a modelId with no match returns every model
        // unchanged.
        return [.. provider.Models.Select(m =>
        {
            var request = new LogicalModelRequest(
                m.Id,
                m.DisplayName,
                m.RealModelId,
                m.FallbackEnabled,
                m.Enabled,
                m.IsDefault);
            return m.Id == modelId ? change(request) : request;
        })];
    }

    /// <summary>
    /// Deserializes the policy document off the agent's wire with web defaults, so the camelCase
    /// JSON a model writes binds.
    /// </summary>
    private static bool TryParsePolicy(string json, out GagePolicyRequest? request, out string error)
    {
        try
        {
            // A JSON literal null deserializes to null without throwing, so it is handled apart
            // from malformed input.
            var policy = JsonSerializer.Deserialize<GagePolicyRequest>(json, PolicyJsonOptions);
            if (policy is null)
            {
                request = null;
                error = "ERROR: The policy JSON was empty.";
                return false;
            }

            request = policy;
            // The error is set to an empty string on success only because out parameters must be
            // assigned; callers read it only when parsing fails.
            error = "";
            return true;
        }
        catch (JsonException exception)
        {
            request = null;
            error = $"ERROR: Could not parse the policy JSON: {exception.Message}";
            return false;
        }
    }

    // --- dispatch helpers ------------------------------------------------------

    /// <summary>
    /// Sends a command through MediatR from a fresh scope opened off the
    /// <see cref="IServiceScopeFactory"/>, turning a thrown exception into a failed result.
    /// </summary>
    private async Task<Result<TValue>> SendCommand<TValue>(IRequest<Result<TValue>> command)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sender = scope.ServiceProvider.GetRequiredService<ISender>();
            return await sender.Send(command);
        }
        catch (Exception exception)
        {
            // Exceptions from scope creation, resolution or the handler are folded into a failed
            // Result, so callers always get a value with an error message to relay.
            return Result.Failure<TValue>(new Error(
                "Error.AgentToolDispatch",
                exception.Message,
                ErrorType.Invalid));
        }
    }

    /// <summary>
    /// This non-generic overload serves commands with no return value, such as the deletes, and
    /// follows the same scope-per-call and exception-to-failure rules.
    /// </summary>
    private async Task<Result> SendCommand(IRequest<Result> command)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sender = scope.ServiceProvider.GetRequiredService<ISender>();
            return await sender.Send(command);
        }
        catch (Exception exception)
        {
            return Result.Failure(new Error(
                "Error.AgentToolDispatch",
                exception.Message,
                ErrorType.Invalid));
        }
    }
}
