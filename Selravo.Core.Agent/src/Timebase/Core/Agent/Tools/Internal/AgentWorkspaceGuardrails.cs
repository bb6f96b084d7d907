using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Tools.Internal;

/// <summary>
/// Confines the agent's own Bash and file tools (<see cref="AgentGuardrailsOptions"/>): while
/// enabled, a session's tools may use only that session's workspace folder,
/// <c>{DataDirectory}/sessions/{sessionId}</c> (which holds its uploaded files), plus the
/// configured additional roots. Options are read on every call, so an edit applies on the next
/// tool call.
/// </summary>
public sealed partial class AgentWorkspaceGuardrails
{
    private readonly IOptionsMonitor<AgentGuardrailsOptions> _options;
    private readonly IAgentExecutionContext _context;
    private readonly AgentOptions _agentOptions;

    public AgentWorkspaceGuardrails(
        IOptionsMonitor<AgentGuardrailsOptions> options,
        IAgentExecutionContext context,
        AgentOptions agentOptions)
    {
        _options = options;
        _context = context;
        _agentOptions = agentOptions;
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The real paths the tools may use, the session workspace first. Empty when the guardrails are
    /// off or the running execution has no session (not pinned to a workspace): no restriction.
    /// </summary>
    /// <exception cref="InvalidOperationException">The session id cannot name a workspace folder.</exception>
    public IReadOnlyList<string> ResolveAllowedRoots()
    {
        var options = _options.CurrentValue;
        var sessionId = _context.SessionId;
        if (!options.Enabled || string.IsNullOrEmpty(sessionId))
            return [];

        if (sessionId.Contains('/') || sessionId.Contains('\\') || sessionId.Contains(".."))
            throw new InvalidOperationException($"Session id '{sessionId}' cannot name a workspace folder; the tool is refused.");

        var workspace = Path.Combine(_agentOptions.DataDirectory ?? Directory.GetCurrentDirectory(), "sessions", sessionId);
        Directory.CreateDirectory(workspace);

        var roots = new List<string> { ResolveRealPath(workspace) };
        roots.AddRange(options.AdditionalAllowedRoots.Select(r => ResolveRealPath(r)));
        return roots;
    }

    /// <summary>
    /// Finds a token of a shell <paramref name="command"/> that names a protected path
    /// (<see cref="AgentOptions.ProtectedRoots"/>) inside the allowed roots. Each token is tried as
    /// given, home-expanded (<c>~/</c>) and relative to <paramref name="workingDirectory"/>.
    /// </summary>
    public bool TryFindProtectedPathReference(string command, IReadOnlyList<string> allowedRoots, out string violation, string? workingDirectory = null)
    {
        violation = string.Empty;
        var protectedRoots = _agentOptions.ProtectedRoots
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => ResolveRealPath(r))
            .ToList();
        if (protectedRoots.Count == 0)
            return false;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var token in TokenSeparators().Split(command))
        {
            if (token.Length == 0)
                continue;

            var candidates = new List<string> { token };
            if (token == "~" || token.StartsWith("~/", StringComparison.Ordinal))
                candidates.Add(home + token[1..]);
            if (workingDirectory is not null)
                candidates.Add(Path.Combine(workingDirectory, token));

            foreach (var candidate in candidates)
            {
                string real;
                try { real = ResolveRealPath(candidate); }
                catch (Exception) { continue; }

                if (IsWithinAnyRoot(real, allowedRoots) && IsWithinAnyRoot(real, protectedRoots))
                {
                    violation = token;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The absolute path with every symbolic link along it resolved to its final target, so a link
    /// inside a root that points outside it is judged by where it leads. Parts that do not exist yet
    /// are kept as given.
    /// </summary>
    public static string ResolveRealPath(string path) => ResolveRealPath(path, depth: 0);

    private static string ResolveRealPath(string path, int depth)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var current = root;
        foreach (var segment in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            var next = Path.Combine(current, segment);
            FileSystemInfo info = Directory.Exists(next) ? new DirectoryInfo(next) : new FileInfo(next);
            // 40 levels, as the kernel's own symlink limit; a deeper chain is left unresolved.
            if (info.Exists && info.LinkTarget is not null && depth < 40)
            {
                var target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target is not null)
                    next = ResolveRealPath(target.FullName, depth + 1);
            }

            current = next;
        }

        return current;
    }

    /// <summary>True when <paramref name="path"/> is one of <paramref name="roots"/> or lies beneath one.</summary>
    public static bool IsWithinAnyRoot(string path, IReadOnlyList<string> roots)
    {
        foreach (var root in roots)
        {
            var trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(path, trimmed, PathComparison)
                || path.StartsWith(trimmed + Path.DirectorySeparatorChar, PathComparison)
                || (trimmed.Length == 0 && path.StartsWith(Path.DirectorySeparatorChar)))
                return true;
        }

        return false;
    }

    /// <summary>The refusal the tool returns to the model for <paramref name="path"/>.</summary>
    public static string DenialMessage(string path, IReadOnlyList<string> roots) =>
        $"[denied] '{path}' is outside this session's workspace or is a protected file. " +
        $"The tools may only use: {string.Join(", ", roots)}";

    /// <summary>Whitespace, shell operators and quotes separate the path-like tokens of a command.</summary>
    [GeneratedRegex(@"[\s;|&<>()`'""=]+")]
    private static partial Regex TokenSeparators();
}
