using System;
using System.Text.Json.Nodes;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Corrects the inbound thinking configuration for the Anthropic Messages
/// wire. Models that support the native <c>adaptive</c> thinking mode get
/// the client's original <c>thinking</c> and <c>output_config</c> back;
/// older models get adaptive converted to an enabled thinking budget
/// derived from <c>output_config.effort</c>, clamped so that room for the
/// answer stays below <c>max_tokens</c>. Non-adaptive requests pass
/// through untouched and never check the model id.
/// </summary>
internal static class GageThinkingShape
{
    // Enabled-thinking budgets, each named by the effort it stands for.
    private const long LowEffortBudgetTokens = 4_000;
    private const long ModerateBudgetTokens  = 16_000;
    private const long HighEffortBudgetTokens = 32_000;
    private const long MaxEffortBudgetTokens  = 64_000;

    private const long MinThinkingBudgetTokens = 1_024; // API floor for budget_tokens
    private const long MinAnswerReserveTokens  = 1_024; // room left for the answer itself

    public static void Correct(
        JsonNode node,
        GageWire wire,
        string realModelId,
        JsonNode originalThinking = null,
        JsonNode originalOutputConfig = null)
    {
        if (wire != GageWire.Anthropic)
        {
            return;
        }

        // The enforcer may have mutated node["thinking"] in place; the
        // client's intent is the snapshot taken before enforcement.
        originalThinking ??= node["thinking"];
        originalOutputConfig ??= node["output_config"];

        // A missing or non-object thinking value leaves the request unchanged, as does any type
        // other than adaptive.
        if (originalThinking is not JsonObject { } thinking)
        {
            return;
        }

        if (thinking["type"]?.GetValue<string>() != "adaptive")
        {
            return;
        }

        // Native models get the client's shapes back as clones, so later edits to the node cannot
        // reach the caller's snapshots.
        if (ModelUsesAdaptiveThinking(realModelId))
        {
            // Re-apply native shape from the original client request;
            // aggregate enforcement may have mutated node["thinking"] before
            // this pass ran.
            node["thinking"] = thinking.DeepClone();
            if (originalOutputConfig is not null)
            {
                node["output_config"] = originalOutputConfig.DeepClone();
            }
            else
            {
                // No original output_config means none is sent, even if one was added to the node
                // after the snapshot.
                node.AsObject().Remove("output_config");
            }

            return;
        }

        var outputConfig = originalOutputConfig as JsonObject;
        var effort = outputConfig?["effort"]?.GetValue<string>();
        // For example, effort "high" with max_tokens 20000 gives min(32000, 18976) = 18976;
        // max_tokens 1500 gives 476, raised to the 1024 floor.
        var budget = ClampBelowMaxTokens(BudgetTokensForEffort(effort), node["max_tokens"]);

        node["thinking"] = new JsonObject
        {
            ["type"] = "enabled",
            ["budget_tokens"] = budget,
        };

        // Only effort is removed; other output_config keys stay, and an object left empty is
        // dropped rather than sent as {}.
        if (outputConfig is not null)
        {
            var residual = (JsonObject)outputConfig.DeepClone();
            residual.Remove("effort");
            if (residual.Count > 0)
            {
                node["output_config"] = residual;
            }
            else
            {
                node.AsObject().Remove("output_config");
            }
        }
        else
        {
            node.AsObject().Remove("output_config");
        }
    }

    private static long BudgetTokensForEffort(string effort) => effort switch
    {
        "low" => LowEffortBudgetTokens,
        "high" => HighEffortBudgetTokens,
        "max" => MaxEffortBudgetTokens,
        _ => ModerateBudgetTokens, // no effort or an unknown one uses the moderate budget
    };

    private static long ClampBelowMaxTokens(long budgetTokens, JsonNode maxTokensNode)
    {
        if (TryGetNumeric(maxTokensNode, out var maxTokens))
        {
            // The 1024 floor wins over the answer reserve, so when max_tokens is under 2048 the
            // budget can use up all or most of it.
            return Math.Max(
                MinThinkingBudgetTokens,
                Math.Min(budgetTokens, maxTokens - MinAnswerReserveTokens));
        }

        // Without a numeric max_tokens the unclamped effort budget is sent.
        return budgetTokens;
    }

    private static bool TryGetNumeric(JsonNode node, out long value)
    {
        if (node is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<long>(out value))
            {
                return true;
            }

            if (jsonValue.TryGetValue<int>(out var intValue))
            {
                value = intValue;
                return true;
            }

            if (jsonValue.TryGetValue<double>(out var doubleValue))
            {
                // Fractional values are truncated toward zero.
                value = (long)doubleValue;
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Whether the model id supports the native adaptive-thinking + effort
    /// shape: Sonnet and Haiku 5 and newer, Opus 4.7 and newer, and any id
    /// without a recognised family (including empty ids). Claude 3, Claude 2
    /// and Claude Instant ids, and older Sonnet/Haiku/Opus versions, return false.
    /// </summary>
    internal static bool ModelUsesAdaptiveThinking(string modelId)
    {
        // Null, empty or blank ids keep the native shape.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return true;
        }

        var id = modelId.Trim().ToLowerInvariant();

        // These prefixes are checked first because such ids may not have a family token followed
        // by a version.
        if (id.StartsWith("claude-3-") || id.StartsWith("claude-3.")
            || id.StartsWith("claude-2") || id.StartsWith("claude-instant"))
        {
            return false;
        }

        // "claude-opus-4-6" → ("opus", 4, 6).
        var (family, major, minor) = ParseFamilyVersion(id);

        return family switch
        {
            "sonnet" => major >= 5,
            "haiku" => major >= 5,
            "opus" when major > 4 => true,
            "opus" when major == 4 => minor >= 7,
            "opus" => false,
            _ => true,
        };
    }

    private static (string Family, int Major, int Minor) ParseFamilyVersion(string id)
    {
        var tokens = id.Split('-', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            if (tokens[i] is "sonnet" or "opus" or "haiku")
            {
                // A missing or non-numeric version part counts as 0, so "claude-opus" alone parses
                // as opus 0.0 and gets false.
                var major = i + 1 < tokens.Length && int.TryParse(tokens[i + 1], out var m) ? m : 0;
                var minor = i + 2 < tokens.Length && int.TryParse(tokens[i + 2], out var n) ? n : 0;
                return (tokens[i], major, minor);
            }
        }

        return (string.Empty, 0, 0);
    }
}
