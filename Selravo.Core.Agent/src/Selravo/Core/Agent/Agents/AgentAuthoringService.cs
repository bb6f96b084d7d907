/*
 * Validates and writes agent definition files, then reloads the agent registry so the new or
 * changed agent can be read back and returned. Creation checks the name, checks the model against
 * the catalog, and looks for collisions across every configured directory before it writes a
 * generated frontmatter file into the last directory. Updates take either individual fields, which
 * the frontmatter writer merges into the existing file, or a whole replacement text that is parsed
 * and checked first. Validation failures come back as AuthoringError values, and no file is
 * written until the checks pass.
 */
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.Authoring;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Creates and updates user-defined agents: frontmatter markdown files under the
/// user-writable directory (last agents path, which the website mounts).
/// Name format: lowercase alphanumeric with hyphens.
/// </summary>
public sealed class AgentAuthoringService
{
    private readonly IAgentRegistry _registry;
    private readonly AgentOptions _options;
    private readonly IAgentModelCatalog _modelCatalog;

    public AgentAuthoringService(IAgentRegistry registry, AgentOptions options, IAgentModelCatalog? modelCatalog = null)
    {
        _registry = registry;
        _options = options;
        // Without an injected catalog, a default UnmanagedAgentModelCatalog performs the model
        // checks, so the service can be built from just a registry and options.
        _modelCatalog = modelCatalog ?? new UnmanagedAgentModelCatalog();
    }

    /// <summary>
    /// The last configured directory is the writable one; with no directories configured this is
    /// null, and CreateAsync refuses with an internal error.
    /// </summary>
    public string? UserDirectory => _options.AgentDirectories.LastOrDefault();

    public static AuthoringError? ValidateName(string? name, string? field = null)
    {
        // Returns null when the name is acceptable, so callers treat any non-null result as the
        // error to send back; the field argument only tags which request field was at fault.
        if (!AuthoringNames.IsValid(name))
            return AuthoringError.BadRequest(AuthoringNames.Requirement("Agent"), field);

        return null;
    }

    public AuthoringError? FindNameCollision(string name)
    {
        var userDir = UserDirectory;
        // Directories are checked in configured order, and the first one holding name.md decides
        // the message: a match in the user directory reads as a duplicate, and a match anywhere
        // else as a built-in name. The user-directory test is plain string equality on the path.
        foreach (var dir in _options.AgentDirectories)
        {
            if (!File.Exists(Path.Combine(dir, name + ".md"))) continue;
            return dir == userDir
                ? AuthoringError.Conflict($"Agent '{name}' already exists.")
                : AuthoringError.Conflict(
                    $"'{name}' is a built-in agent name. A shipped agent already uses this name — built-in agents cannot be overridden; choose a different name.");
        }

        return null;
    }

    public async Task<AuthoringResult<AgentWriteResult>> CreateAsync(CreateAgentRequest request)
    {
        var nameError = ValidateName(request.Name);
        if (nameError is not null) return nameError;

        var modelValidation = _modelCatalog.ValidateForCreate(request.Model);
        if (!modelValidation.IsValid)
            return AuthoringError.BadRequest(modelValidation.Error!);

        var userDir = UserDirectory;
        if (userDir is null)
            return AuthoringError.InternalError("No agent directory configured.");

        // The collision check runs after name validation, so an invalid name never reaches the
        // file system.
        var collision = FindNameCollision(request.Name);
        if (collision is not null) return collision;

        // Creates the user directory on first use; it does nothing when the directory already
        // exists.
        Directory.CreateDirectory(userDir);

        var filePath = Path.Combine(userDir, request.Name + ".md");
        var content = BuildAgentFileContent(request);
        await File.WriteAllTextAsync(filePath, content);

        // The registry only sees the new file after a reload; if the lookup still fails, the file
        // stays on disk and the caller gets an internal error.
        _registry.Reload();
        var manifest = _registry.GetAgent(request.Name);
        if (manifest is null)
            return AuthoringError.InternalError("Agent file was created but registry failed to load it.");

        // Unlike updates, the returned body here is the request's instructions as sent, not a body
        // re-read through the registry.
        return AuthoringResult<AgentWriteResult>.Success(new AgentWriteResult(manifest, content, request.Instructions));
    }

    public async Task<AuthoringResult<AgentWriteResult>> UpdateAsync(string name, UpdateAgentRequest request)
    {
        var manifest = _registry.LoadAgent(name);
        if (manifest is null)
            return AuthoringError.NotFound($"Agent '{name}' not found.");

        // Only user-defined agents may be edited here; built-in manifests are rejected before any
        // file is read.
        if (!manifest.IsUserDefined)
            return AuthoringError.Forbidden($"'{name}' is a built-in agent and cannot be updated through this endpoint.");

        // When raw text is present, it replaces the whole file and every other field in the
        // request is ignored.
        if (request.RawText is not null)
            return await ApplyRawTextUpdateAsync(name, request.RawText, manifest);

        // Null means leave the description unchanged; a description that is supplied but blank is
        // rejected.
        if (request.Description is not null && string.IsNullOrWhiteSpace(request.Description))
            return AuthoringError.BadRequest("Description cannot be empty.", "description");

        if (request.Model is not null)
        {
            var modelValidation = _modelCatalog.ValidateForCreate(request.Model);
            if (!modelValidation.IsValid)
                return AuthoringError.BadRequest(modelValidation.Error!, "model");
        }

        // Field edits read the current file and hand every request field, nulls included, to the
        // frontmatter writer, which returns either new content or an error.
        var existing = await File.ReadAllTextAsync(manifest.FilePath);
        var edit = AgentFrontmatterWriter.ApplyEdit(
            existing,
            request.Description,
            request.Instructions,
            request.Icon,
            request.Color,
            request.Model,
            request.Tools,
            request.MaxToolRounds,
            request.DisplayOrder);

        if (!edit.IsSuccess)
            return AuthoringError.BadRequest(edit.Error!, "frontmatter");

        await File.WriteAllTextAsync(manifest.FilePath, edit.Content);

        return Reloaded(name, edit.Content);
    }

    /// <summary>
    /// Replaces the whole file with the supplied markdown (OBRINIA-AGT-0058). Validated
    /// before the save: the frontmatter must parse, keep the same name (new names need a
    /// duplicate — a rename would strand every session), have a non-empty description,
    /// and reference a model the installed platforms can actually serve — a bare
    /// "gpt-4o" behind Google no longer slips through the form and dies in production.
    /// The body may be empty; that is a legitimate tool-only agent.
    /// </summary>
    private async Task<AuthoringResult<AgentWriteResult>> ApplyRawTextUpdateAsync(
        string name,
        string rawText,
        AgentManifest manifest)
    {
        AgentManifest? parsed;
        try
        {
            parsed = AgentParser.ParseMetadataFromContent(rawText, manifest.FilePath);
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            return AuthoringError.BadRequest($"The agent frontmatter could not be parsed: {ex.Message}", "frontmatter");
        }
        catch (InvalidOperationException ex)
        {
            return AuthoringError.BadRequest(ex.Message, "frontmatter");
        }

        if (parsed is null)
            return AuthoringError.BadRequest(
                "The agent file has no parsable YAML frontmatter.",
                "frontmatter");

        // Ordinal comparison means a change in letter case alone, such as my-agent to My-Agent,
        // still counts as a rename and is refused.
        if (!string.Equals(parsed.Name, name, StringComparison.Ordinal))
            return AuthoringError.BadRequest(
                $"Raw text declares name '{parsed.Name}', which would rename this agent. Names are fixed after creation — duplicate the agent to start a renamed copy.",
                "frontmatter");

        if (string.IsNullOrWhiteSpace(parsed.Description))
            return AuthoringError.BadRequest("Description cannot be empty.", "description");

        var modelValidation = _modelCatalog.ValidateForCreate(parsed.Model);
        if (!modelValidation.IsValid)
            return AuthoringError.BadRequest(modelValidation.Error!, "model");

        // The raw text is saved exactly as supplied, and only after the parse, name, description
        // and model checks have all passed.
        await File.WriteAllTextAsync(manifest.FilePath, rawText);
        return Reloaded(name, rawText);
    }

    private AuthoringResult<AgentWriteResult> Reloaded(string name, string rawText)
    {
        _registry.Reload();
        // The returned body comes from the reloaded manifest, and a null body is reported as an
        // empty string.
        var updated = _registry.LoadAgent(name);
        return updated is not null
            ? AuthoringResult<AgentWriteResult>.Success(new AgentWriteResult(updated, rawText, updated.Body ?? string.Empty))
            : AuthoringError.InternalError("Agent file was updated but the registry failed to reload it.");
    }

    private static string BuildAgentFileContent(CreateAgentRequest request)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine($"name: {request.Name}");
        // The description is written as a folded block scalar, with each input line trimmed and
        // indented two spaces, so "Helps\r\n  with docs " becomes the lines "  Helps" and "  with
        // docs".
        sb.AppendLine("description: >");
        foreach (var line in request.Description.Split('\n'))
        {
            sb.AppendLine($"  {line.Trim()}");
        }

        sb.AppendLine($"model: {request.Model}");
        sb.AppendLine($"icon: {request.Icon}");
        // Quoting keeps the colour a YAML string; an unquoted value beginning with # would be read
        // as a comment.
        sb.AppendLine($"color: \"{request.Color}\"");

        // The tools list and the two numeric settings are written only when the request provides
        // them, so absent values leave those keys out of the frontmatter.
        if (request.Tools is { Count: > 0 })
        {
            sb.AppendLine("tools:");
            foreach (var tool in request.Tools)
                sb.AppendLine($"  - {tool}");
        }

        if (request.MaxToolRounds.HasValue)
            sb.AppendLine($"maxToolRounds: {request.MaxToolRounds.Value}");

        if (request.DisplayOrder.HasValue)
            sb.AppendLine($"displayOrder: {request.DisplayOrder.Value}");

        sb.AppendLine("---");
        sb.AppendLine();
        // A blank line separates the closing delimiter from the instructions, which are appended
        // without a trailing newline.
        sb.Append(request.Instructions);

        return sb.ToString();
    }
}
