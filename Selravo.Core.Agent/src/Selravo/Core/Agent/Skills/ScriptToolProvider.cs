/*
 * Gives an agent two AI tools: one runs a script from a registered skill's directory through the
 * injected executor, and the other saves text into an exports folder. Both tools are built from
 * private methods, and their Description attributes become the tool and parameter descriptions the
 * model reads. Validation failures and failed runs come back as text starting with "ERROR" rather
 * than as exceptions, so the model sees the reason and can react.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Skills;

/// <summary>
/// Exposes the <c>ExecuteScript</c> and <c>WriteSkillOutput</c> AI tools backed by
/// <see cref="IScriptExecutor"/>.
/// Register this provider alongside domain-pack providers to give agents
/// deterministic script execution capabilities.
/// </summary>
public class ScriptToolProvider : IToolProvider
{
    private readonly IScriptExecutor _executor;
    private readonly ISkillRegistry _registry;
    private readonly string _exportsDirectory;

    public ScriptToolProvider(IScriptExecutor executor, ISkillRegistry registry, AgentOptions options)
    {
        _executor = executor;
        _registry = registry;
        // The exports path is fixed once, at construction. With no DataDirectory, it uses the
        // working directory at that moment, e.g. "/app" gives "/app/exports".
        _exportsDirectory = Path.Combine(options.DataDirectory ?? Directory.GetCurrentDirectory(), "exports");
    }

    public string Name => "ScriptToolProvider";

    public IEnumerable<AITool> GetTools()
    {
        // Each tool name is set explicitly, so the model calls the names given here whatever the
        // method is called.
        yield return AIFunctionFactory.Create(ExecuteScript, name: "ExecuteScript");
        yield return AIFunctionFactory.Create(WriteSkillOutput, name: "WriteSkillOutput");
    }

    [Description("""
        Execute a script bundled inside a skill's directory. Use this for deterministic
        conversions, imports, and exports — the script performs the computation and
        returns structured output (typically JSON) via stdout.

        The script must exist inside the named skill's directory.
        Pass raw file content (XML, JSON, CSV, etc.) via stdin rather than writing
        temporary files. Read the script's stdout as the result.
        """)]
    private async Task<string> ExecuteScript(
        [Description("Name of the skill whose directory contains the script (e.g. 'cesmii-cnc-import')")] string skillName,
        [Description("Script filename to run — must be inside the skill directory (e.g. 'convert.py')")] string script,
        [Description("Command-line arguments to pass to the script")] string[]? args = null,
        [Description("Text piped to the script's stdin — use this to pass raw file content (XML, JSON, etc.)")] string? stdin = null,
        [Description("Execution timeout in seconds before the process is killed. Default: 60")] int timeoutSeconds = 60)
    {
        // The skill is looked up by name first, so a script can only be resolved against a
        // directory the registry knows.
        var manifest = _registry.LoadSkill(skillName);
        if (manifest is null)
            return $"ERROR: Skill '{skillName}' not found.";

        var skillDir = Path.GetFullPath(manifest.DirectoryPath);
        // If script is a rooted path, Path.Combine returns that path unchanged, and the
        // containment check below then rejects it.
        var fullPath = Path.GetFullPath(Path.Combine(skillDir, script));

        // The separator is appended so a sibling with a shared prefix fails: "/s/a/../ab/x.py"
        // resolves to "/s/ab/x.py", which starts with "/s/a" but not "/s/a/".
        if (!fullPath.StartsWith(skillDir + Path.DirectorySeparatorChar) && fullPath != skillDir)
            return $"ERROR: Script path must be within the skill's own directory.";

        if (!File.Exists(fullPath))
            return $"ERROR: Script '{script}' not found in skill '{skillName}'.";

        // Null args become an empty array, while stdin is passed through as given, possibly null.
        var result = await _executor.ExecuteAsync(
            fullPath,
            args ?? Array.Empty<string>(),
            stdin,
            timeoutSeconds);

        if (!result.Success)
        {
            // Stderr is trimmed, or replaced by a placeholder when blank, and is reported with the
            // exit code.
            var errorDetail = string.IsNullOrWhiteSpace(result.Stderr)
                ? "no stderr output"
                : result.Stderr.Trim();
            return $"ERROR (exit code {result.ExitCode}): {errorDetail}";
        }

        // An empty stdout is replaced with a fixed message so the tool never returns an empty
        // string. Otherwise only trailing whitespace is cut.
        return string.IsNullOrWhiteSpace(result.Stdout)
            ? "(Script completed successfully with no output)"
            : result.Stdout.TrimEnd();
    }

    [Description("""
        Save text content (JSON, XML, CSV, etc.) to the shared exports folder so the user
        can download or access it outside the chat. Returns the file path on success.

        Use this after a successful ExecuteScript call to persist the generated output.
        Choose a descriptive filename that includes the library name and format extension
        (e.g. 'cesmii-cnc.xml', 'ignition-cnc.json').
        """)]
    private Task<string> WriteSkillOutput(
        [Description("Filename to write, including extension (e.g. 'cesmii-cnc.xml'). Must not contain path separators.")] string filename,
        [Description("The full text content to write to the file (XML, JSON, etc.)")] string content)
    {
        // Both separators are checked explicitly because the invalid-character set depends on the
        // platform, and on Unix it does not contain a backslash.
        if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || filename.Contains('/') || filename.Contains('\\'))
            return Task.FromResult("ERROR: Filename must not contain path separators or invalid characters.");

        Directory.CreateDirectory(_exportsDirectory);
        var filePath = Path.Combine(_exportsDirectory, filename);
        // An existing export with the same name is overwritten.
        File.WriteAllText(filePath, content);
        return Task.FromResult($"Saved to: {filePath}");
    }
}
