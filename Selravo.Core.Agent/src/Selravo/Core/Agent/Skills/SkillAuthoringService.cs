using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.Authoring;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Skills;

/// <summary>Result of a skill write operation — the resulting (reloaded) manifest plus the raw file text.</summary>
public sealed record SkillWriteResult(SkillManifest Manifest, string RawText);

/// <summary>
/// Contains the business logic for creating and updating user-defined skills, kept
/// separate from HTTP concerns so it can be reused by other callers.
/// </summary>
public sealed class SkillAuthoringService
{
    private const string SkillFileName = "SKILL.md";

    private readonly ISkillRegistry _registry;
    private readonly AgentOptions _options;

    public SkillAuthoringService(ISkillRegistry registry, AgentOptions options)
    {
        _registry = registry;
        _options = options;
    }

    /// <summary>The single writable skill directory every created skill lands in.</summary>
    public string? UserDirectory => _options.SkillDirectories.LastOrDefault();

    /// <summary>Validates a skill name for use as a directory name. Returns an error, or null if valid.</summary>
    public static AuthoringError? ValidateName(string name)
    {
        if (!AuthoringNames.IsValid(name))
            return AuthoringError.BadRequest(AuthoringNames.Requirement("Skill"), "name");

        return null;
    }

    public async Task<AuthoringResult<SkillWriteResult>> CreateAsync(CreateSkillRequest request)
    {
        var nameError = ValidateName(request.Name);
        if (nameError is not null) return nameError;

        if (string.IsNullOrWhiteSpace(request.Description))
            return AuthoringError.BadRequest("Description cannot be empty.", "description");

        var targetDir = UserDirectory;
        if (targetDir is null)
            return AuthoringError.InternalError("No skill directory configured.");

        // A name collision against a *built-in* skill is a 403 (built-in is read-only),
        // not just a name conflict — check before the generic already-exists check.
        foreach (var dir in _options.SkillDirectories)
        {
            // The writable directory is skipped here because a clash inside it is reported as a
            // Conflict further down, not as Forbidden.
            if (dir == targetDir) continue;
            if (Directory.Exists(dir) && Directory.Exists(Path.Combine(dir, request.Name)))
                return AuthoringError.Forbidden($"'{request.Name}' is a built-in skill and cannot be used for a new skill. Choose a different name.");
        }

        var skillDir = Path.Combine(targetDir, request.Name);
        if (Directory.Exists(skillDir))
            return AuthoringError.Conflict($"Skill '{request.Name}' already exists.");

        Directory.CreateDirectory(skillDir);
        var content = BuildSkillMdContent(request);
        await File.WriteAllTextAsync(Path.Combine(skillDir, SkillFileName), content);

        // The registry is reloaded only after the file exists. If the reload fails, the directory
        // and file remain on disk even though an error is returned.
        return Reloaded(request.Name, content, "Skill directory was created but the registry failed to load it.");
    }

    public async Task<AuthoringResult<SkillWriteResult>> UpdateAsync(string name, UpdateSkillRequest request)
    {
        var manifest = _registry.LoadSkill(name);
        if (manifest is null)
            return AuthoringError.NotFound($"Skill '{name}' not found.");

        if (!manifest.IsUserDefined)
            return AuthoringError.Forbidden($"'{name}' is a built-in skill and cannot be updated through this endpoint.");

        var skillMdPath = SkillMdPath(manifest);

        // A raw-text update replaces the whole file, so any field-level properties on the request
        // are ignored when RawText is set.
        if (request.RawText is not null)
            return await ApplyRawTextUpdateAsync(name, request.RawText, manifest, skillMdPath);

        // A null Description means "leave unchanged". Only an explicit blank value is rejected.
        if (request.Description is not null && string.IsNullOrWhiteSpace(request.Description))
            return AuthoringError.BadRequest("Description cannot be empty.", "description");

        var existing = await File.ReadAllTextAsync(skillMdPath);
        var edit = SkillFrontmatterWriter.ApplyEdit(existing, request.Description, request.Instructions, request.UserInvocable, request.ModelInvocable, request.ForkContext, request.AllowedTools);
        if (!edit.IsSuccess)
            return AuthoringError.BadRequest(edit.Error!, "frontmatter");

        await File.WriteAllTextAsync(skillMdPath, edit.Content);

        return Reloaded(name, edit.Content!, "Skill file was updated but the registry failed to reload it.");
    }

    /// <summary>
    /// Validates a full raw-text replacement through the same parser the loader uses
    /// before writing, so the editor can never save a file the loader would reject.
    /// </summary>
    private async Task<AuthoringResult<SkillWriteResult>> ApplyRawTextUpdateAsync(string name, string rawText, SkillManifest manifest, string skillMdPath)
    {
        SkillManifest? parsed;
        try
        {
            parsed = SkillParser.ParseMetadataFromContent(rawText, manifest.DirectoryPath);
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            return AuthoringError.BadRequest($"The skill frontmatter could not be parsed: {ex.Message}", "frontmatter");
        }

        if (parsed is null)
            return AuthoringError.BadRequest("The skill file has no parsable YAML frontmatter.", "frontmatter");

        if (string.IsNullOrWhiteSpace(parsed.Description))
            return AuthoringError.BadRequest("Description cannot be empty.", "description");

        await File.WriteAllTextAsync(skillMdPath, rawText);

        return Reloaded(name, rawText, "Skill file was updated but the registry failed to reload it.");
    }

    private AuthoringResult<SkillWriteResult> Reloaded(string name, string rawText, string failureMessage)
    {
        // A full reload is needed because LoadSkill returns registry state, which would otherwise
        // still hold the manifest from before the write.
        _registry.Reload();

        var pack = _registry.LoadSkill(name);

        if (pack is null)
            return AuthoringError.InternalError(failureMessage);

        return AuthoringResult<SkillWriteResult>.Success(new SkillWriteResult(pack, rawText));
    }

    /// <summary>
    /// Assembles the full <c>SKILL.md</c> content (YAML frontmatter followed by the
    /// instructions) from a create request.
    /// </summary>
    private static string BuildSkillMdContent(CreateSkillRequest request)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("---");
        // The description is always written double-quoted and escaped, so characters such as ':'
        // or '#' cannot break the frontmatter. For example, say "hi" becomes "say \"hi\"".
        sb.AppendLine($"description: \"{EscapeYamlDoubleQuoted(request.Description.Trim())}\"");
        sb.AppendLine($"user-invocable: {(request.UserInvocable ? "true" : "false")}");
        // Frontmatter stores the inverse flag, so ModelInvocable = true is written as
        // disable-model-invocation: false.
        sb.AppendLine($"disable-model-invocation: {(request.ModelInvocable ? "false" : "true")}");

        if (request.ForkContext)
            sb.AppendLine("context: fork");

        sb.AppendLine("---");
        sb.AppendLine();
        sb.Append(request.Instructions);

        return sb.ToString();
    }

    /// <summary>Escapes a value for use inside a double-quoted YAML scalar.</summary>
    private static string EscapeYamlDoubleQuoted(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    internal static string SkillMdPath(SkillManifest manifest) => Path.Combine(manifest.DirectoryPath, SkillFileName);
}
