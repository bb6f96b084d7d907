using System.ComponentModel;
using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Abstractions;
using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Clients;
using Selravo.Pulse.Application.Gage;
using Selravo.Pulse.Application.Instances;
using Selravo.Pulse.Application.Users;
using Selravo.Pulse.Domain;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Domain.Instances;
using Selravo.Pulse.Domain.Licenses;
using License = Selravo.Pulse.Domain.Licenses.License;
using Selravo.Pulse.Shared.Clients;
using Selravo.Pulse.Shared.Gage;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Services.Agent;

/// <summary>
/// Administrator-only, read-only conversational tools for the agent. Every tool dispatches a
/// MediatR query (or reads the store) under a fresh DI scope and reports failures as an
/// "ERROR: ..." string instead of throwing. Never returns the stored license token or any secret.
/// </summary>
public sealed class PulseAdminReadToolProvider : IToolProvider
{
    /// <summary>The Pulse role required for these tools (administrator role).</summary>
    private const string AdminRole = "pulse:administrator";

    /// <summary>Max usage rows inlined per tool result; the summary still aggregates all matches.</summary>
    private const int UsageRowLimit = 50;

    private readonly IServiceScopeFactory _scopeFactory;

    public PulseAdminReadToolProvider(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public string Name => nameof(PulseAdminReadToolProvider);

    /// <summary>Restricts these tools to administrators.</summary>
    public string RequiredRole => AdminRole;

    public IEnumerable<AITool> GetTools()
    {
        // The name given to each tool must match the method, because the agent calls tools by
        // these names.
        yield return AIFunctionFactory.Create(ListUsers, "ListUsers");
        yield return AIFunctionFactory.Create(GetUser, "GetUser");
        yield return AIFunctionFactory.Create(ListClients, "ListClients");
        yield return AIFunctionFactory.Create(GetClient, "GetClient");
        yield return AIFunctionFactory.Create(ListInstances, "ListInstances");
        yield return AIFunctionFactory.Create(GetInstance, "GetInstance");
        yield return AIFunctionFactory.Create(GetInstanceRelationships, "GetInstanceRelationships");
        yield return AIFunctionFactory.Create(ListLicenses, "ListLicenses");
        yield return AIFunctionFactory.Create(ListInstanceLicenses, "ListInstanceLicenses");
        yield return AIFunctionFactory.Create(ListGageProviders, "ListGageProviders");
        yield return AIFunctionFactory.Create(GetGageProvider, "GetGageProvider");
        yield return AIFunctionFactory.Create(ListGageClientPolicies, "ListGageClientPolicies");
        yield return AIFunctionFactory.Create(ListGageUserPolicies, "ListGageUserPolicies");
        yield return AIFunctionFactory.Create(QueryGageUsage, "QueryGageUsage");
    }

    // ------------------------------------------------------------------
    // Tools. Failures are returned as an "ERROR: ..." string.
    // ------------------------------------------------------------------

    [Description("List all Pulse users. Returns each user's display name, username, id, administrator flag, and status. Never returns credentials.")]
    private async Task<string> ListUsers()
    {
        var result = await SendQuery<List<UserDto>>(new GetUsersQuery());
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        var users = result.Value;
        // An empty list gets its own message and not an empty string, so the agent does not read
        // silence as a failure.
        if (users.Count == 0) return "No users found.";

        return string.Join("\n", users.Select(FormatUserLine));
    }

    [Description("Get one Pulse user by their id: display name, username, id, administrator flag, and status. Never returns credentials.")]
    private async Task<string> GetUser([Description("User id")] string id)
    {
        var result = await SendQuery<UserDto>(new GetUserQuery(id));
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        return FormatUserLine(result.Value);
    }

    [Description("List all OAuth clients (metadata only). Returns each client's id, enabled flag, grant types, scopes, audiences, and token expiry. Never returns the client secret.")]
    private async Task<string> ListClients()
    {
        var result = await SendQuery<List<ClientDto>>(new GetClientsQuery());
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        var clients = result.Value;
        if (clients.Count == 0) return "No clients found.";

        return string.Join("\n", clients.Select(FormatClientLine));
    }

    [Description("Get one OAuth client by its client id (metadata only): enabled flag, grant types, scopes, audiences, redirect URIs, and token expiry. Never returns the client secret.")]
    private async Task<string> GetClient([Description("Client id")] string clientId)
    {
        var result = await SendQuery<ClientDto>(new GetClientQuery(clientId));
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        return FormatClientLine(result.Value);
    }

    [Description("List all instances in Pulse's mirror of the Portal estate. Returns each instance's business id, label, type, status, and owning organization.")]
    private async Task<string> ListInstances()
    {
        var result = await SendQuery<List<Instance>>(new GetInstancesQuery());
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        var instances = result.Value;
        if (instances.Count == 0) return "No instances found.";

        return string.Join("\n", instances.Select(FormatInstanceLine));
    }

    [Description("Get one instance by its business instance id: label, type, status, and owning organization.")]
    private async Task<string> GetInstance([Description("Instance id")] string instanceId)
    {
        var result = await SendQuery<Instance>(new GetInstanceQuery(instanceId));
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        return FormatInstanceLine(result.Value);
    }

    [Description("List the relationships an instance participates in (as source or target), each with the other instance id and relationship type.")]
    private async Task<string> GetInstanceRelationships([Description("Instance id")] string instanceId)
    {
        var result = await SendQuery<List<InstanceRelationship>>(new GetInstanceRelationshipsQuery(instanceId));
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        var relationships = result.Value;
        // The instance id is echoed back, so the agent can tell "no relationships" apart from a
        // wrong id.
        if (relationships.Count == 0) return $"No relationships found for instance '{instanceId}'.";

        return string.Join("\n", relationships.Select(r =>
            $"- {r.SourceInstanceId} -> {r.TargetInstanceId} (type: {r.RelationshipType})"));
    }

    [Description("List all licenses across the deployment. Returns each license's id, owning instance, type, status, effective/expiry dates, and grace period. Never returns the raw license token.")]
    private async Task<string> ListLicenses()
    {
        // Licences are read straight from the store and not through a query. So this path needs
        // its own try/catch to keep the no-throw contract that SendQuery gives the other tools.
        try
        {
            // Each call makes its own scope, so scoped services such as the store do not outlive a
            // single tool call. The scope is disposed before the string is returned.
            using var scope = _scopeFactory.CreateScope();
            var pulse = scope.ServiceProvider.GetRequiredService<IPulse>();
            var all = await pulse.Licenses.GetAllAsync();
            var licenses = all.ToList();
            if (licenses.Count == 0) return "No licenses found.";

            return string.Join("\n", licenses.Select(FormatLicenseLine));
        }
        catch (Exception ex)
        {
            return "ERROR: " + ex.Message;
        }
    }

    [Description("List the licenses attached to a specific instance. Returns the same per-license summary as ListLicenses. Never returns the raw license token.")]
    private async Task<string> ListInstanceLicenses([Description("Instance id")] string instanceId)
    {
        var result = await SendQuery<List<License>>(new GetInstanceLicensesQuery(instanceId));
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        var licenses = result.Value;
        // As with relationships, the instance id is echoed back when the instance has no licences.
        if (licenses.Count == 0) return $"No licenses found for instance '{instanceId}'.";

        return string.Join("\n", licenses.Select(FormatLicenseLine));
    }

    [Description("List all configured Gage providers and their logical models. Returns each provider's id, display name, wire, endpoint (plus its upstream path when one is configured), enabled flag, whether a key is set, and its models (id, real model id, enabled, fallback). Never returns the API key.")]
    private async Task<string> ListGageProviders()
    {
        var result = await SendQuery<List<GageProviderDto>>(new GetGageProvidersQuery());
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        var providers = result.Value;
        if (providers.Count == 0) return "No Gage providers configured.";

        // Providers are separated by a blank line because each one spans several lines.
        return string.Join("\n\n", providers.Select(FormatProvider));
    }

    [Description("Get one Gage provider by its id, including its logical models. Reports whether an API key is set but never returns the key itself.")]
    private async Task<string> GetGageProvider([Description("Provider id")] string id)
    {
        var result = await SendQuery<GageProviderDto>(new GetGageProviderQuery(id));
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        return FormatProvider(result.Value);
    }

    [Description("List all Gage client policies (the reserved [default] record plus any per-client overrides): the metric limits/windows/enforcement and the model allow-list for each.")]
    private async Task<string> ListGageClientPolicies()
    {
        var result = await SendQuery<List<GagePolicyDto>>(new GetGageClientPoliciesQuery());
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        return FormatPolicies(result.Value, "client");
    }

    [Description("List all Gage user policies (the reserved [default] record plus any per-user overrides): the metric limits/windows/enforcement and the model allow-list for each.")]
    private async Task<string> ListGageUserPolicies()
    {
        var result = await SendQuery<List<GagePolicyDto>>(new GetGageUserPoliciesQuery());
        if (!result.IsSuccess) return "ERROR: " + result.Error.Message;

        return FormatPolicies(result.Value, "user");
    }

    [Description("Query the Gage usage log across all callers, optionally filtered. Returns a totals summary plus the most recent matching rows (client id, user id, model, tokens, status). Use it for questions like 'which users are near their budget?' or 'what has model X been used for?'.")]
    private async Task<string> QueryGageUsage(
        [Description("Filter to one OAuth client id (optional).")] string? clientId = null,
        [Description("Filter to one Pulse user id (optional).")] string? userId = null,
        [Description("Filter to one logical-model handle, e.g. anthropic-prod/fast (optional).")] string? model = null,
        [Description("Only entries at or after this UTC time (optional).")] DateTime? from = null,
        [Description("Only entries at or before this UTC time (optional).")] DateTime? to = null,
        [Description("Filter to one HTTP status, e.g. 200 or 429 (optional).")] int? status = null)
    {
        // Any exception, including from the filter or the formatting, becomes "ERROR: ..." text,
        // so the agent always gets a string back.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var pulse = scope.ServiceProvider.GetRequiredService<IPulse>();

            // The whole usage log is read and then filtered in memory, so the cost of this tool
            // grows with the log size and not with the filter.
            var all = await pulse.GageUsageLog.ReadAllAsync();
            var filtered = GageUsageQuery.Filter(all, clientId, userId, model, from, to, status);

            if (filtered.Count == 0) return "No usage entries match the filter.";

            var summary = new StringBuilder();
            summary.AppendLine($"Matching usage entries: {filtered.Count}");
            summary.AppendLine($"- Prompt tokens: {filtered.Sum(e => e.PromptTokens)}");
            summary.AppendLine($"- Output tokens: {filtered.Sum(e => e.OutputTokens)}");
            // Total is prompt plus output per entry. Example: 1200 prompt and 300 output give
            // 1500.
            summary.AppendLine($"- Total tokens: {filtered.Sum(e => e.PromptTokens + e.OutputTokens)}");

            // Filtered entries are listed newest first, so Take keeps the most recent rows. The
            // totals above were already summed over every match, so they still count the rows cut
            // here. Example: 180 matches give totals for 180 and list 50.
            var rows = filtered.Take(UsageRowLimit).ToList();
            // The "Most recent N of M" heading appears only when rows were cut. This tells the
            // model that the rows shown are a sample and the totals are complete.
            summary.AppendLine(filtered.Count > rows.Count
                ? $"Most recent {rows.Count} of {filtered.Count} (newest first):"
                : "Entries (newest first):");

            // A null UserId is shown as "-" so every row keeps the same key=value layout.
            foreach (var entry in rows)
                summary.AppendLine($"- {entry.Timestamp:u} client={entry.ClientId} user={entry.UserId ?? "-"} model={entry.Model} prompt={entry.PromptTokens} output={entry.OutputTokens} status={entry.Status}");

            // TrimEnd drops the newline that the last AppendLine adds, so the result joins cleanly
            // with other output.
            return summary.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            return "ERROR: " + ex.Message;
        }
    }

    // ------------------------------------------------------------------
    // Formatters — turn a handler DTO into a terse labeled line. They never
    // read the stored license token or a client secret.
    // ------------------------------------------------------------------

    private static string FormatUserLine(UserDto user)
    {
        // Trim removes the space left when one or both name parts are empty. An all-empty name
        // then falls back to the username, then to the id.
        var displayName = $"{user.Firstname} {user.Lastname}".Trim();
        // A null IsAdministrator is shown as false (default of bool), so admin is never blank.
        return $"- **{(string.IsNullOrEmpty(displayName) ? user.Username ?? user.Id : displayName)}** (username: {user.Username}, id: {user.Id}, admin: {user.IsAdministrator ?? default}, status: {user.Status})";
    }

    /// <summary>
    /// A null Enabled is shown as false. Null lists are shown as empty brackets through Join.
    /// </summary>
    private static string FormatClientLine(ClientDto client) =>
        $"- **{client.ClientId}** (enabled: {client.Enabled ?? default}, grants: [{Join(client.GrantTypes)}], scopes: [{Join(client.Scopes)}], audiences: [{Join(client.Audiences)}], token expiry: {client.TokenExpiry}s)";

    /// <summary>
    /// Label falls back to the business id, so every line has a heading.
    /// </summary>
    private static string FormatInstanceLine(Instance instance) =>
        $"- **{instance.Label ?? instance.InstanceId}** (instanceId: {instance.InstanceId}, type: {instance.InstanceType}, status: {instance.Status}, org: {instance.OrganizationId ?? "none"})";

    /// <summary>
    /// A missing effective date reads "immediate" and a missing expiry reads "perpetual". The raw
    /// licence token is never touched here.
    /// </summary>
    private static string FormatLicenseLine(License license) =>
        $"- License {license.Id} (instance: {license.InstanceId}, type: {license.LicenseType}, status: {license.Status}, effective: {FormatDate(license.EffectiveDate, "immediate")}, expiry: {FormatDate(license.ExpiryDate, "perpetual")}, grace: {license.GracePeriod}d)";

    private static string FormatProvider(GageProviderDto provider)
    {
        // The upstream path segment is added only when it is set, so providers without one show no
        // empty field.
        var upstreamPath = string.IsNullOrEmpty(provider.UpstreamPath) ? string.Empty : $", upstream path: {provider.UpstreamPath}";
        var lines = new StringBuilder();
        lines.AppendLine($"**{provider.DisplayName}** (id: {provider.Id}, wire: {provider.Wire}, endpoint: {provider.Endpoint}{upstreamPath}, enabled: {provider.Enabled}, key set: {provider.HasApiKey})");

        // Append and not AppendLine, because this is the last line and TrimEnd would drop the
        // newline anyway.
        if (provider.Models.Count == 0)
        {
            lines.Append("- Models: none");
        }
        else
        {
            foreach (var model in provider.Models)
                lines.AppendLine($"- Model {model.Id} -> {model.RealModelId} (enabled: {model.Enabled}, fallback: {model.FallbackEnabled})");
        }

        // TrimEnd removes the newline after the last model line, so providers joined with "\n\n"
        // are separated by exactly one blank line.
        return lines.ToString().TrimEnd();
    }

    private static string FormatPolicies(IReadOnlyList<GagePolicyDto> policies, string kind)
    {
        // An empty list gets its own message, named by kind, and not an empty string.
        if (policies.Count == 0) return $"No Gage {kind} policies found.";

        return string.Join("\n\n", policies.Select(FormatPolicy));
    }

    /// <summary>Formats one policy with its id, per-metric limits, and model allow-list.</summary>
    private static string FormatPolicy(GagePolicyDto policy)
    {
        var lines = new StringBuilder();
        lines.AppendLine($"**{policy.Id}**");

        if (policy.Metrics.Count == 0)
        {
            lines.AppendLine("- Limits: none (unlimited)");
        }
        else
        {
            // Metrics are sorted by key with an ordinal comparison, so the output order is the
            // same on every call and in every culture.
            foreach (var (key, metric) in policy.Metrics.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                // A negative limit is passed as the flag to FormatLimit. The limit and window text
                // come from the self-service provider, so both tool sets show limits in the same
                // way.
                var limit = PulseSelfServiceToolProvider.FormatLimit(metric.Limit, metric.Limit < 0d);
                lines.AppendLine($"- {key}: {limit} tokens ({metric.Policy}, window {PulseSelfServiceToolProvider.FormatWindow(metric.Window)})");
            }
        }

        // An empty allow-list is shown as "all models", not as "no models".
        lines.Append(policy.AllowedModels.Count == 0
            ? "- Allowed models: all models (no allow-list)"
            : $"- Allowed models: {string.Join(", ", policy.AllowedModels)}");

        return lines.ToString().TrimEnd();
    }

    /// <summary>
    /// A null collection is shown as an empty string and not as an error.
    /// </summary>
    private static string Join(IEnumerable<string>? values) =>
        values == null ? string.Empty : string.Join(", ", values);

    /// <summary>
    /// Only the date part is shown, in yyyy-MM-dd form. Null gives the caller's wording.
    /// </summary>
    private static string FormatDate(DateTime? value, string whenNull) =>
        value?.ToString("yyyy-MM-dd") ?? whenNull;

    /// <summary>
    /// Sends a MediatR query under a fresh DI scope, returning the handler's Result or wrapping the
    /// exception as an error Result (never rethrows).
    /// </summary>
    private async Task<Result<TValue>> SendQuery<TValue>(IRequest<Result<TValue>> query)
    {
        // Catching everything here means a missing handler, a DI failure or a handler exception
        // all reach the caller as a failed Result. The tools therefore only need to check
        // IsSuccess.
        try
        {
            // A fresh scope per query, because this provider holds only the scope factory and may
            // live longer than one scoped service lifetime.
            using var scope = _scopeFactory.CreateScope();
            var sender = scope.ServiceProvider.GetRequiredService<ISender>();
            return await sender.Send(query);
        }
        catch (Exception ex)
        {
            // The exception message becomes the error text, and the tools pass it on to the agent
            // without changes.
            return Result.Failure<TValue>(new Error("Error.AgentToolDispatch", ex.Message, ErrorType.Failure));
        }
    }
}
