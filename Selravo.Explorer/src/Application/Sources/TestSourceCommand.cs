/*
 * Runs a source type's connectivity test against candidate or saved settings without deploying
 * anything. The handler finds the type's module, loads the saved source's stored JSON when an id
 * is given, and merges the candidate with that stored JSON or with create-time modes. It then
 * binds the result to the module's details type and calls the plugin's test under a 30-second
 * budget. Every test outcome, including a parse failure or a timeout, comes back as a successful
 * result carrying a response; only lookup and capability problems are failures.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Validators;

namespace Selravo.Explorer.Application.Sources;

/// <summary>
/// Runs a source type's connectivity test without deploying anything. <paramref name="Details"/>
/// are the candidate settings (null: the saved settings of <paramref name="SourceId"/>); with a
/// saved source, its stored secrets and auth modes are carried into a candidate that leaves them out.
/// </summary>
public sealed record TestSourceCommand(string Type, JsonElement? Details, string? SourceId) : ICommand<SourceTestResponse>;

internal sealed class TestSourceHandler(
    IEnumerable<ISourcePluginModule> modules,
    SourceConfigService config,
    IRealtimeDataBroadcaster broadcaster,
    IHostApplicationLifetime lifetime,
    ILoggerFactory loggerFactory,
    IConfiguration configuration)
    : ICommandHandler<TestSourceCommand, SourceTestResponse>
{
    /// <summary>The budget a plugin's test runs under.</summary>
    internal static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(30);

    public async Task<Result<SourceTestResponse>> Handle(TestSourceCommand command, CancellationToken ct)
    {
        // Type names match case-insensitively; if two modules share a name, the first one
        // registered is used.
        var module = modules.FirstOrDefault(m => string.Equals(m.TypeName, command.Type, StringComparison.OrdinalIgnoreCase));
        if (module is null)
            return Result.Failure<SourceTestResponse>(Error.EntityNotFound("SourceType", command.Type));

        // A module without test support is refused outright rather than answered with an empty
        // test.
        if (module is not ITestablePlugin<ISourcePluginContext> testable)
            return Result.Failure<SourceTestResponse>(Error.EntityInvalidOperation("SourceType", $"'{module.TypeName}' does not support testing."));

        System.Text.Json.Nodes.JsonNode? stored = null;
        if (command.SourceId is not null)
        {
            var rec = config.GetSourceRecord(command.SourceId);
            if (rec is null)
                return Result.Failure<SourceTestResponse>(Error.EntityNotFound(nameof(Shared.Source), command.SourceId));
            // Guards against merging one type's stored secrets and modes into another type's
            // candidate.
            if (!string.Equals(rec.Type, module.TypeName, StringComparison.OrdinalIgnoreCase))
                return Result.Failure<SourceTestResponse>(Error.EntityInvalidOperation(nameof(Shared.Source),
                    $"source '{rec.Id}' is a '{rec.Type}' source, not '{module.TypeName}'."));
            stored = config.GetSourceConfigJson(command.SourceId);
        }

        SourceDetails? details;
        if (command.Details is { } candidate)
        {
            // With a saved source, secrets are carried in first and then modes, both from the
            // stored JSON. Without one, the create-time modes are filled in, as when a source is
            // added.
            candidate = stored is null
                ? SourceOrchestrator.WithCreateModes(module, candidate)
                : SourceOrchestrator.WithStoredModes(module, SourceOrchestrator.WithStoredSecrets(module, candidate, stored), stored);
            details = SourceDetailsDeserializer.TryDeserialize(candidate, module);
        }
        else if (stored is not null)
        {
            // No candidate given: the saved settings are tested exactly as stored.
            details = SourceDetailsDeserializer.TryDeserialize(stored, module);
        }
        else
        {
            return Result.Failure<SourceTestResponse>(Error.EntityInvalidOperation("SourceType",
                "candidate settings are required to test a source type before a source of it has been created."));
        }

        // A bind failure is reported as a test answer with zero elapsed time, not as a request
        // error.
        if (details is null)
            return Result.Success(ToResponse(PluginTestResult.WillNotBind(TimeSpan.Zero,
                $"Details could not be parsed as '{module.DetailsType.Name}'.")));

        var sourceId = command.SourceId;
        // An unsaved candidate gets a placeholder id such as "(new X)". The name is looked up
        // lazily and is null when there is no saved source.
        var context = new SourcePluginContext(
            id: sourceId ?? $"(new {module.TypeName})",
            details: details,
            loggerFactory: loggerFactory,
            broadcaster: broadcaster,
            applicationStopping: lifetime.ApplicationStopping,
            hostIdentity: () => HostPulseIdentityFactory.FromConfiguration(configuration),
            name: () => sourceId is null ? null : config.GetSourceRecord(sourceId)?.Name);

        // Linking to the caller's token means either the caller or the 30-second budget can stop
        // the test.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TestTimeout);
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            // Cancellation by the caller is not caught here and propagates to the caller.
            return Result.Success(ToResponse(await testable.TestAsync(context, cts.Token).ConfigureAwait(false)));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The budget ran out, not the caller: a timed-out answer rather than a fault.
            return Result.Success(ToResponse(PluginTestResult.TimedOut(TestTimeout, DateTimeOffset.UtcNow - startedAt)));
        }
    }

    /// <summary>
    /// Elapsed time is truncated to whole milliseconds, and an error without a field gets an empty
    /// field.
    /// </summary>
    private static SourceTestResponse ToResponse(PluginTestResult result) => new(
        result.Success,
        result.Summary,
        (long)result.Elapsed.TotalMilliseconds,
        result.Errors.Select(e => new SourceTestError(e.Criterion, e.Detail, e.Field ?? "")).ToList(),
        result.Diagnostics);
}
