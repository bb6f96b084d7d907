using System.ComponentModel;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.UiMap;

/// <summary>
///     Grounds the chat agent in this product's actual screens.
///
///     Plot and the SQL databases answered as full turns because they have a tool that can
///     itself do the work. The web UI is the one surface the agent has no way to act through,
///     so without this it was confidently describing buttons and menus that do not exist. The
///     point is not to let it click - it is to make it STOP inventing, and rather than guessing,
///     say what it does not know.
/// </summary>
public sealed class UiMapToolProvider : IToolProvider
{
    private readonly IUiMapRegistry _registry;
    private readonly IAgentExecutionContext _context;

    // Raw identifiers. The JSON is read by the agent, not rendered for the user, so a sanitiser
    // here would hand it spaces where it needs the id to dedup repeated rows.
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public UiMapToolProvider(IUiMapRegistry registry, IAgentExecutionContext context)
    {
        _registry = registry;
        _context = context;
    }

    /// <inheritdoc />
    public string Name => nameof(UiMapToolProvider);

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(SearchUiElements, nameof(SearchUiElements));
        yield return AIFunctionFactory.Create(GetUiConcept, nameof(GetUiConcept));
        yield return AIFunctionFactory.Create(ShowUiSteps, nameof(ShowUiSteps));
    }

    [Description(
        "Find controls in this product's WEB UI — the screens and buttons a person clicks, which no other " +
        "tool here can operate. Search by what the user wants to DO ('change plot type', 'see logs'), not " +
        "only by control names. Use this whenever someone asks how to do something in the interface. The " +
        "ambient context on their message already tells you what is open and how each control is currently " +
        "set; combine the two and describe only the steps that are actually still outstanding.")]
    private string SearchUiElements(
        [Description("What the user wants to do, or a control name. Empty lists everything.")] string query = "",
        [Description("Optional route to scope to. Chrome present on every screen is always included.")] string? route = null)
    {
        // Role filtering runs after ranking, so relevance order survives while rows the user may
        // not see are removed.
        var matches = _registry.SearchElements(query, route)
            .Where(Permitted)
            .ToList();

        // Also reached when every match was filtered out by role; the reply is the same, so
        // nothing reveals that gated controls exist.
        if (matches.Count == 0)
        {
            return "No UI elements matched. Say you are not sure where that is rather than guessing a " +
                   "screen or button name — an invented control is worse than an admission.";
        }

        var sb = new StringBuilder();
        foreach (var m in matches)
        {
            sb.Append("- **").Append(m.Id).Append("** (").Append(m.Role).Append(' ').Append('"')
              .Append(m.Name).Append('"').Append(") on ").Append(m.Route).Append(" — ").Append(m.Does);

            if (m.Values is { Length: > 0 })
            {
                sb.Append(" · values: ").Append(string.Join(" | ", m.Values));
            }

            if (!string.IsNullOrEmpty(m.Requires))
            {
                sb.Append(" · requires: ").Append(m.Requires);
            }

            // Tells the model the highlight lands only on the first of several identical rows, so
            // it does not claim the user's chosen row is highlighted.
            if (m.Repeated)
            {
                sb.Append(" · ONE OF SEVERAL: the highlight lands on the first as an example. Tell the user " +
                          "to do the same on whichever row they want.");
            }

            // An unchecked row is present and usable but invisible to the automated audit - surfaced
            // here so it is read cautiously rather than stated flatly.
            if (string.IsNullOrEmpty(m.VerifiedIn))
            {
                sb.Append(" · [not verified]");
            }

            sb.AppendLine();
        }

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    [Description(
        "Read what an area of the product is FOR, in the user's terms — why they would want it, when to " +
        "reach for it, what it is not. Use this when a question is about purpose rather than mechanics, " +
        "or before describing a screen you have only seen as a list of controls.")]
    private string GetUiConcept([Description("Keywords, or an exact concept id. Empty lists every concept's title.")] string query = "")
    {
        var matches = _registry.SearchConcepts(query).ToList();
        if (matches.Count == 0)
        {
            return "No product notes matched. Answer from the element list and the user's ambient context, " +
                   "and do not invent product intent.";
        }

        var sb = new StringBuilder();
        foreach (var c in matches)
        {
            sb.Append("## ").Append(c.Title).Append(" (").Append(c.Id).AppendLine(")");
            sb.AppendLine(c.Body).AppendLine();
        }

        return sb.ToString().TrimEnd();
    }

    [Description(
        "Offer to point the user at controls on their screen. Pass the element ids you have decided are " +
        "the outstanding steps, IN ORDER — omit anything their current state shows is already done. Every " +
        "id is validated against the real UI; unknown ids are rejected rather than shown. This returns the " +
        "validated steps, and the client may then offer the user a walkthrough — you are not making " +
        "anything appear yourself, so keep your written answer complete on its own.")]
    private string ShowUiSteps(
        [Description("Element ids from SearchUiElements, in the order the user should act on them.")] string[] elementIds,
        [Description("Short title for the walkthrough, e.g. 'Change the plot type'.")] string title,
        [Description("Optional, parallel to elementIds: for a step that SETS a control, the value it should end up at (one of that element's Values). Use an empty string for steps that are just a click. Supplying this is what lets a step finish when the control reads the value, rather than waiting for a click that never comes on a dropdown.")] string[]? targetValues = null)
    {
        // A null array is possible because the model supplies arguments; both null and empty
        // return before the registry is used.
        if (elementIds is null || elementIds.Length == 0)
        {
            return "No element ids given, so there is nothing to point at.";
        }

        // Reject, do not guess. A walkthrough pointing at the wrong control is worse than none.
        var resolved = new List<UiElement>();
        var missing = new List<string>();
        // Every id is checked before anything is built, so one unknown or forbidden id rejects the
        // whole walkthrough. A forbidden id is reported as "no such element", the same as an
        // unknown one.
        foreach (var id in elementIds)
        {
            var element = _registry.FindElement(id);
            if (element is null || !Permitted(element))
            {
                missing.Add(id);
            }
            else
            {
                resolved.Add(element);
            }
        }

        if (missing.Count > 0)
        {
            return "Rejected — no such element(s): " + string.Join(", ", missing) +
                   ". Call SearchUiElements and use exact ids. Nothing was shown.";
        }

        // The server can watch the instrument itself, but it cannot map a control HANDLE to this
        // catalogue's ids, nor infer intent - so the LLM states it. Server-authored, never client-
        // reported.
        var steps = resolved.Select((e, i) =>
        {
            // targetValues may be shorter than elementIds or missing; steps beyond its length get
            // no target.
            var wanted = targetValues is not null && i < targetValues.Length ? targetValues[i] : null;
            // A target is kept only if it case-insensitively matches one of the element's Values;
            // otherwise it becomes an empty string, the same as a plain click step.
            bool hasTarget = wanted is { Length: > 0 } &&
                             e.Values is not null && e.Values.Any(v => v.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            // Step ids are 1-based, e.g. three steps become s1, s2 and s3.
            return new { op = "spotlight", id = $"s{i + 1}", element = e.Id, name = e.Name, does = e.Does, repeated = e.Repeated, target = hasTarget ? wanted : string.Empty };
        });

        // resolved is non-empty here, since empty input returned earlier and any miss rejected
        // everything, so resolved[0] always exists. The product is taken from the first step only.
        return JsonSerializer.Serialize(new
        {
            kind = "adhoc",
            product = resolved[0].Product,
            version = 1,
            title,
            steps,
        }, Json);
    }

    private bool Permitted(UiElement element)
    {
        // Elements with no RequiredRole are visible to everyone.
        if (string.IsNullOrEmpty(element.RequiredRole))
        {
            return true;
        }

        // Unenforced host: do not hide anything the embedder did not ask us to gate.
        if (_context.ActingUser is null)
        {
            return true;
        }

        // Role names are compared case-insensitively.
        return _context.Roles.Contains(element.RequiredRole, StringComparer.OrdinalIgnoreCase);
    }
}
