/*
 * Runs MediatR commands on behalf of agent tools and turns every outcome into a string the agent
 * reads. Each send method creates its own DI scope and opens an ambient save-validation capture
 * before sending. A failed Result becomes an "ERROR:" line, and a thrown ValidationException
 * becomes a JSON violation report. On success the value is serialized or passed through as a
 * message, and WithOutstanding appends a warning if the capture reports unresolved violations. The
 * capture is opened before Send, so it is in place while the command runs and saves.
 */
namespace Selravo.Atlas.Infrastructure.Agent;

using System.Text.Json;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Infrastructure.McpTools;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Core.Domain.Abstractions;

internal static class AgentCommandDispatcher
{
    public static async Task<string> SendCommand<TValue>(
        IServiceScopeFactory scopeFactory,
        IRequest<Result<TValue>> command,
        Func<TValue, object> mapSuccess)
    {
        // A fresh scope per command gives the handler its own scoped services. The scope and the
        // capture are disposed when the method returns, after the response string has been built.
        using var scope = scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        // Capture the violations left behind, so that a successful write which left
        // unresolved ones behind reports them to the agent instead of discarding them.
        using var validation = AmbientSaveValidationReporter.Capture();

        try
        {
            var result = await sender.Send(command);
            // A failed Result returns before WithOutstanding, so captured violations are never
            // appended to an error line.
            if (!result.IsSuccess)
            {
                return $"ERROR: {result.Error.Message}";
            }

            // mapSuccess shapes the value before serialization, so the agent sees only the
            // projected object, not the raw handler result.
            return WithOutstanding(JsonSerializer.Serialize(mapSuccess(result.Value)), validation);
        }
        catch (ValidationException ex)
        {
            return RenderValidationError(ex.Result);
        }
    }

    public static async Task<string> SendVoidCommand(
        IServiceScopeFactory scopeFactory,
        IRequest<Result> command,
        string successMessage)
    {
        using var scope = scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        using var validation = AmbientSaveValidationReporter.Capture();

        try
        {
            var result = await sender.Send(command);
            if (!result.IsSuccess)
            {
                return $"ERROR: {result.Error.Message}";
            }

            return WithOutstanding(successMessage, validation);
        }
        catch (ValidationException ex)
        {
            return RenderValidationError(ex.Result);
        }
    }

    /// <summary>
    /// Runs a batch command and renders its result as one ordered list, so the agent gets
    /// a per-item record of what each write did rather than a single summary count.
    /// </summary>
    public static async Task<string> SendBatchCommand<TValue>(
        IServiceScopeFactory scopeFactory,
        IRequest<Result<IReadOnlyList<TValue>>> command,
        IReadOnlyList<string> itemNames,
        string action,
        Func<TValue, (string Id, string Summary)> project)
    {
        using var scope = scopeFactory.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        using var validation = AmbientSaveValidationReporter.Capture();

        try
        {
            var result = await sender.Send(command);
            if (!result.IsSuccess)
            {
                // The failure response receives only the number of requested items, not their
                // names.
                return BatchToolResponse.Failure(result.Error, itemNames.Count);
            }

            // Each index is the value's position in the returned list, so the response item at
            // index 2 is the handler's third value. Select is deferred, so project runs only when
            // the sequence is enumerated.
            var items = result.Value.Select((value, index) =>
            {
                var (id, summary) = project(value);
                return new BatchToolResponse.Item(index, id, summary);
            });
            return WithOutstanding(BatchToolResponse.Success(action, items), validation);
        }
        catch (ValidationException ex)
        {
            // Unlike the Result-failure path, a validation failure receives the item names
            // themselves.
            return BatchToolResponse.ValidationFailure(ex.Result, itemNames);
        }
    }

    /// <summary>
    /// Appends a warning when a save was committed but left unresolved violations behind.
    /// </summary>
    private static string WithOutstanding(string success, SaveValidationCapture validation)
    {
        if (!validation.HasOutstanding)
        {
            return success;
        }

        // OutstandingCount sums Occurrences rather than counting entries, so two violations with 3
        // and 2 occurrences report 5.
        var warning = new
        {
            Error = "SavedWithOutstandingViolations",
            OutstandingCount = validation.Outstanding.Sum(v => v.Occurrences),
            Outstanding = validation.Outstanding.Select(v => new
            {
                v.RuleId,
                Severity = v.Severity.ToString(),
                v.FilePath,
                v.JsonPointer,
                v.InstanceId,
                v.Message,
                v.Suggestion,
                v.Occurrences,
            }),
        };
        // The warning starts on a new line after the success text, so the agent still receives the
        // normal result first, followed by the serialized details.
        return $"{success}\nWARNING: the write was " +
            $"SAVED to your draft, but it left {warning.OutstandingCount} outstanding violation(s). " +
            "Do NOT retry the write — fix these instead. The change cannot reach the target " +
            "branch until they are resolved. " +
            $"{JsonSerializer.Serialize(warning)}";
    }

    /// <summary>
    /// Renders a rejected validation as the tool's error line.
    /// </summary>
    public static string RenderValidationError(ValidationResult result)
    {
        // Severity is converted to a string so that System.Text.Json writes the enum's name rather
        // than its numeric value. ViolationCount likewise sums Occurrences, not entries.
        var payload = new
        {
            Error = "ValidationFailed",
            ViolationCount = result.Violations.Sum(v => v.Occurrences),
            Violations = result.Violations.Select(v => new
            {
                v.RuleId,
                Severity = v.Severity.ToString(),
                v.FilePath,
                v.JsonPointer,
                v.InstanceId,
                v.Message,
                v.Suggestion,
                v.Occurrences,
            }),
        };
        return $"ERROR: Validation failed ({payload.ViolationCount} violation(s)). " +
            $"{JsonSerializer.Serialize(payload)}";
    }
}
