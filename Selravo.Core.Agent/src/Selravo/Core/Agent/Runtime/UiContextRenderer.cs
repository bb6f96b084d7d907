using System;
using System.Collections.Generic;
using System.Linq;

using SelravoCoreAgentApi = Selravo.Core.Agent.Api;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Renders the client-supplied ambient UI envelope — open tabs, current
/// chrome state, and canvas selection set — into a bounded text block for the
/// agent's context window (app#988 tabs, app#1095 state, app#1124
/// selections). Ambient means ambient: entries are a point-in-time snapshot,
/// so the rendered block carries an explicit staleness caveat — the agent is
/// told it is a hint, not a data source, and must call its read tools (e.g.
/// Content__GetContentByUri) before claiming details.
///
/// Selection labels are client-controlled — identical in kind to the
/// client-supplied workspace metadata (rowScope) every ISelravoQueryClient
/// call already injects into queries — so content and labels are truncated
/// and embedded raw in backticks, with no prompt-shaped neutralization.
/// </summary>
public static class UiContextRenderer
{
    // Per-source selection, state-item and label bounds; the whole block is
    // clamped to the character cap below on whole-line boundaries.
    private const int MaxSelectionItemsPerSource = 5;
    private const int MaxLabelLength = 80;
    private const int MaxBlockLength = 1200;
    private const int MaxStateItems = 24;

    /// <summary>
    /// Renders the ambient UI context. Returns null when absent or empty so
    /// the caller can skip context injection entirely.
    /// </summary>
    public static string? Render(SelravoCoreAgentApi.UiContextDto? uiContext)
    {
        if (uiContext == null)
        {
            return null;
        }

        // Null and empty collections count the same; with all three empty, null is returned and no
        // block is injected.
        bool hasTabs = uiContext.Tabs?.Count > 0;
        bool hasSelections = uiContext.Selections?.Count > 0;
        bool hasState = uiContext.State?.Count > 0;
        if (!hasTabs && !hasSelections && !hasState)
        {
            return null;
        }

        List<string> lines = new()
        {
            "[Ambient UI context — a hint, not a data source; call your read tools for details]",
        };

        if (hasTabs)
        {
            lines.Add("Open tabs:");
            // Tabs are not capped per entry, unlike selections and state; only the overall Clamp
            // bounds them.
            foreach (SelravoCoreAgentApi.UiContextTabEntryDto tab in uiContext!.Tabs!)
            {
                string focused = tab.Focused ? " (focused)" : "";
                string domain = string.IsNullOrEmpty(tab.Domain) ? "" : " [" + tab.Domain + "]";
                string branch = string.IsNullOrEmpty(tab.Branch) ? "" : " @ " + tab.Branch;
                string view = string.IsNullOrEmpty(tab.View) ? "" : " · " + tab.View;

                lines.Add($"- {tab.Pane}{focused}: {tab.Kind} \"{Truncate(tab.Name)}\"{domain}{branch}{view}");
            }
        }

        if (hasSelections)
        {
            lines.Add("Selected:");
            foreach (IGrouping<string, SelravoCoreAgentApi.UiContextSelectionEntryDto> group
                in uiContext!.Selections!.GroupBy(s => s.Source))
            {
                List<SelravoCoreAgentApi.UiContextSelectionEntryDto> shown = group
                    .Take(MaxSelectionItemsPerSource)
                    .ToList();

                foreach (SelravoCoreAgentApi.UiContextSelectionEntryDto item in shown)
                {
                    lines.Add($"- [{group.Key}] {item.Kind} \"{Truncate(item.Name)}\" <{item.Uri}>");
                }

                // With 8 items from one source, 5 are shown and the line reads "…and 3 more (8
                // total)".
                int overflow = group.Count() - shown.Count;
                if (overflow > 0)
                {
                    lines.Add($"  …and {overflow} more ({group.Count()} total)");
                }
            }
        }

        if (hasState)
        {
            lines.Add("Current control state (authoritative; how the app is set right now):");
            List<SelravoCoreAgentApi.UiChromeStateEntryDto> shownState = uiContext!.State!
                .Take(MaxStateItems)
                .ToList();

            foreach (SelravoCoreAgentApi.UiChromeStateEntryDto item in shownState)
            {
                // Uri, Kind, Role and Pane are embedded untruncated; only Name and Value go
                // through Truncate, which needs a non-null value.
                string id = string.IsNullOrEmpty(item.Id) ? "" : " #" + item.Id;
                string component = string.IsNullOrEmpty(item.Component) ? "" : " [" + item.Component + "]";

                lines.Add($"- {item.Role}{component} \"{Truncate(item.Name)}\"{id} = {Truncate(item.Value)}");
            }

            int stateOverflow = uiContext.State!.Count - shownState.Count;
            if (stateOverflow > 0)
            {
                lines.Add($"  …and {stateOverflow} more ({uiContext.State!.Count} total)");
            }
        }

        return Clamp(lines);
    }

    // Keep the smallest whole-line prefix that fits; a single oversized first
    // line falls back to a hard prefix so the documented bound always holds.
    private static string Clamp(List<string> lines)
    {
        string joined = string.Join("\n", lines);
        if (joined.Length <= MaxBlockLength)
        {
            return joined;
        }

        List<string> kept = new();
        int size = 0;
        foreach (string line in lines)
        {
            // Every line after the first also costs its newline separator, so size matches the
            // length of the joined result exactly.
            int added = line.Length + (kept.Count > 0 ? 1 : 0);
            if (size + added > MaxBlockLength)
            {
                // Stops at the first line that does not fit, so a shorter later line is never kept
                // after a gap and the output stays a prefix.
                break;
            }

            kept.Add(line);
            size += added;
        }

        return kept.Count > 0
            ? string.Join("\n", kept)
            : joined.Substring(0, MaxBlockLength);
    }

    private static string Truncate(string value) =>
        value.Length <= MaxLabelLength ? value : value.Substring(0, MaxLabelLength) + "…";
}
