using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.App;
using Selravo.Pulse.Application.Gage;
using Selravo.Pulse.Application.Users;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Services.Agent;

/// <summary>
/// A <see cref="IToolProvider"/> that exposes the signed-in user's own Gage usage, effective Gage policy
/// and Pulse user record to the agent.
/// <para>
/// <b>Identity is live, never trusted or fabricated</b>: the acting user comes from
/// <see cref="IAgentExecutionContext.ActingUser"/> - not from anything the model says, and never from a
/// fallback default - and each tool answers with an error when no user is present. Each tool re-resolves
/// the effective policy fresh per call and derives every <c>UserId</c> from the acting user rather than
/// accepting one as a parameter.
/// </para>
/// </summary>
public sealed class PulseSelfServiceToolProvider : IToolProvider
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAgentExecutionContext _executionContext;

    private const string NoActingUser =
        "ERROR: No signed-in user is associated with this session, so your own usage, policy, or record cannot be resolved.";

    public PulseSelfServiceToolProvider(IServiceScopeFactory scopeFactory, IAgentExecutionContext executionContext)
    {
        _scopeFactory = scopeFactory;
        _executionContext = executionContext;
    }

    public string Name => nameof(PulseSelfServiceToolProvider);

    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(GetMyGageUsage, name: "GetMyGageUsage");
        yield return AIFunctionFactory.Create(GetMyGagePolicy, name: "GetMyGagePolicy");
        yield return AIFunctionFactory.Create(GetMyUserRecord, name: "GetMyUserRecord");
    }

    [System.ComponentModel.Description("Get YOUR OWN Gage usage: request count and prompt/output/total tokens, plus a per-metric quota meter (used against your effective limit within each metric's rolling window). Answers for the signed-in user; use it for questions like \"what is my usage this week?\" or \"why am I being rate-limited?\". Takes no arguments and never reports another user's usage.")]
    private async Task<string> GetMyGageUsage()
    {
        // The user id always comes from the execution context, never from a tool argument, so the
        // model cannot ask about another user.
        var userId = ResolveActingUser();
        if (userId is null) return NoActingUser;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var pulse = scope.ServiceProvider.GetRequiredService<IPulse>();

            // The policy is resolved before reading usage because the quota meter measures usage
            // against the effective limits.
            var resolved = await ResolveEffectivePolicyAsync(pulse, userId);

            // The whole usage log is read and then narrowed to this user; only the user filter is
            // applied, with no module, model, time range or top-N cut.
            var allRecords = await pulse.GageUsageLog.ReadAllAsync();
            var scoped = GageUsageQuery.Filter(allRecords, clientId: null, userId, model: null, from: null, to: null, status: null);

            // The current UTC time is passed in so each metric's rolling window is measured back
            // from this call.
            var view = GageMeViewMapper.Map(userId, resolved, scoped, DateTime.UtcNow);

            var sb = new StringBuilder();
            sb.AppendLine($"Your Gage usage (user {userId}):");
            sb.AppendLine($"- Requests: {view.Totals.Requests}");
            sb.AppendLine($"- Prompt tokens: {view.Totals.PromptTokens}");
            sb.AppendLine($"- Output tokens: {view.Totals.OutputTokens}");
            sb.AppendLine($"- Total tokens: {view.Totals.TotalTokens}");

            if (view.Quotas.Count == 0)
            {
                sb.AppendLine("No quota metrics apply (your effective policy sets no limits).");
            }
            else
            {
                sb.AppendLine("Quota (used against limit within each metric's window):");
                foreach (var q in view.Quotas)
                {
                    sb.AppendLine($"- {q.Metric}: {q.Used} / {FormatLimit(q.Limit, q.Unlimited)} tokens ({q.Enforcement}, window {FormatWindow(q.Window)})");
                }
            }

            // TrimEnd drops the final line break so the tool result ends cleanly.
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            // Exceptions are returned to the model as text instead of propagating and aborting the
            // agent turn.
            return $"ERROR: {ex.Message}";
        }
    }

    [System.ComponentModel.Description("Get YOUR OWN effective Gage policy: the token/rate metrics (limit, window, enforcement action) and the model allow-list that apply to you, after merging the deployment default policy with your per-user override. Answers for the signed-in user; use it for \"what models am I allowed to use?\" or \"what are my limits?\". Takes no arguments.")]
    private async Task<string> GetMyGagePolicy()
    {
        var userId = ResolveActingUser();
        if (userId is null) return NoActingUser;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var pulse = scope.ServiceProvider.GetRequiredService<IPulse>();

            // The policy is re-read on every call, so a policy change shows up in the very next
            // answer.
            var resolved = await ResolveEffectivePolicyAsync(pulse, userId);
            return FormatResolvedPolicy(userId, resolved);
        }
        catch (Exception ex)
        {
            return $"ERROR: {ex.Message}";
        }
    }

    [System.ComponentModel.Description("Get YOUR OWN Pulse user record: your display name, username, id, administrator flag, and status. Answers for the signed-in user; takes no arguments and never returns credentials.")]
    private async Task<string> GetMyUserRecord()
    {
        var userId = ResolveActingUser();
        if (userId is null) return NoActingUser;

        // SendQuery already turns exceptions into failed results, so this tool needs no try/catch
        // of its own.
        var user = await SendQuery(new GetUserQuery(userId));
        if (user.IsFailure) return $"ERROR: {user.Error.Message}";

        return FormatUser(user.Value);
    }

    /// <summary>
    /// Fresh per-call read-merge-resolve - never a cached/stored policy binding, so a policy change lands
    /// immediately and never goes stale.
    /// </summary>
    private static async Task<ResolvedPolicy> ResolveEffectivePolicyAsync(IPulse pulse, string userId)
    {
        // Read whatever default row exists; do NOT seed one here. A null result (no default row yet)
        // resolves the same as an empty one.
        var deployment = await pulse.GageUserPolicies.GetAsync("[default]")
                         ?? new GageUserPolicy { Id = "[default]" };

        // A user with no override row yields null here, and the resolver then has only the
        // deployment default to go by.
        var user = await pulse.GageUserPolicies.GetAsync(userId);

        // The merge happens on every call; nothing caches the resolved result between tool
        // invocations.
        return GagePolicyResolver.Resolve(deployment, user);
    }

    private static string FormatResolvedPolicy(string userId, ResolvedPolicy policy)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Your effective Gage policy (user {userId}):");

        if (policy.Metrics.Count == 0)
        {
            sb.AppendLine("- Limits: none (unlimited).");
        }
        else
        {
            sb.AppendLine("- Limits:");
            // Ordinal ordering by key keeps the listed limits in the same order on every call,
            // independent of culture.
            foreach (var (name, metric) in policy.Metrics.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"  - {name}: {FormatLimit(metric.Limit, metric.IsUnlimited)} tokens ({metric.Policy}, window {FormatWindow(metric.Window)})");
            }
        }

        // An empty allow-list means no restriction, not that every model is denied.
        sb.AppendLine(policy.AllowedModels.Count == 0
            ? "- Allowed models: all models (no allow-list restriction)."
            : $"- Allowed models: {string.Join(", ", policy.AllowedModels)}");

        return sb.ToString().TrimEnd();
    }

    private static string FormatUser(UserDto user)
    {
        // Trim turns a record with no first or last name into an empty string, so the heading
        // falls back to username, then to id.
        var name = $"{user.Firstname} {user.Lastname}".Trim();
        var lines = new List<string>
        {
            $"**{(string.IsNullOrEmpty(name) ? user.Username ?? user.Id : name)}**",
            $"- Id: {user.Id}",
            $"- Username: {user.Username}",
            $"- Administrator: {user.IsAdministrator ?? false}",
            $"- Status: {user.Status}"
        };

        // Joined with a bare newline, and the output never includes credential fields.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The "0.####" format shows at most four decimal places, e.g. 1500.25 prints as "1500.25" and
    /// 2000 as "2000".
    /// </summary>
    internal static string FormatLimit(double limit, bool unlimited)
        => unlimited ? "unlimited" : limit.ToString("0.####");

    /// <summary>
    /// A metric with no window is a static count that never rolls over; otherwise the TimeSpan
    /// prints like "7.00:00:00" for seven days.
    /// </summary>
    internal static string FormatWindow(TimeSpan? window)
        => window is { } w ? w.ToString() : "static count";

    /// <summary>
    /// The acting user, when one is genuinely present - never a fallback default and never anything the
    /// model supplies.
    /// </summary>
    private string? ResolveActingUser()
        => string.IsNullOrEmpty(_executionContext.ActingUser) ? null : _executionContext.ActingUser;

    /// <summary>
    /// Dispatches a MediatR query in a fresh scope, turning any exception into a failed result.
    /// </summary>
    private async Task<Result<TValue>> SendQuery<TValue>(MediatR.IRequest<Result<TValue>> query)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<MediatR.ISender>();
            return await mediator.Send(query);
        }
        catch (Exception ex)
        {
            // Any dispatch exception becomes an internal-type failure, so callers only ever handle
            // a Result.
            return Result.Failure<TValue>(new Error("Error.AgentToolDispatch", ex.Message, ErrorType.InternalError));
        }
    }
}
