/*
 * Creates a new domain folder on a branch worktree, holding one ontology.jsonld file. The handler
 * first checks the name, then derives a lowercase prefix and a title-cased label from it. It then
 * hands a callback to the write orchestrator, with the commit message "Create domain: {name}".
 * Inside the callback it refuses an existing folder, creates domains/{name}, and writes the JSON
 * built by CreateRootOntologyContent, which takes its @context from BuildContext. The handler
 * returns the resolver's path for the domain, and logs only when the orchestrator reports success.
 */
using System.Globalization;
using System.Text.Json;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Create an empty atlas domain on a branch's worktree: a folder under
/// domains/{Name}/ containing a minimal ontology.jsonld that declares the
/// domain prefix, imports the core library plus any given ones, and carries no
/// instances.
/// </summary>
public sealed record CreateDomainCommand(
    string DomainName,
    string? Branch = null,
    CommitIdentity? CreatedBy = null,
    string? Description = null,
    IReadOnlyList<string>? Libraries = null) : ICommand<string>;

/// <summary>
/// Handles CreateDomainCommand and yields the resolver's domain path as the success value.
/// </summary>
public sealed class CreateDomainCommandHandler : ICommandHandler<CreateDomainCommand, string>
{
    // The core library every domain imports.
    private const string AtlasCore = "atlas-core";

    private readonly IDomainResolver _resolver;
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly ILogger<CreateDomainCommandHandler> _logger;

    /// <summary>
    /// One shared options instance is used for every write, so each ontology file is serialized
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public CreateDomainCommandHandler(
        IDomainResolver resolver,
        IAtlasWriteOrchestrator orchestrator,
        ILogger<CreateDomainCommandHandler> logger)
    {
        _resolver = resolver;
        _orchestrator = orchestrator;
        _logger = logger;
    }

    public async Task<Result<string>> Handle(CreateDomainCommand request, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace-only name fails with a validation error before any branch
        // work starts.
        if (string.IsNullOrWhiteSpace(request.DomainName))
            return Result.Failure<string>(new Error("Domain.InvalidName", "Domain name cannot be empty", ErrorType.Validation));

        // Rejects any character the platform disallows in file names, which includes '/', so the
        // name stays a single folder level under domains.
        if (request.DomainName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return Result.Failure<string>(new Error("Domain.InvalidName", "Domain name contains invalid characters", ErrorType.Validation));

        // Worked example: "Sales Ops" gives the prefix "sales-ops" and the label "Sales Ops".
        // "crm-tools" gives the prefix "crm-tools" and the label "Crm Tools". Only spaces become
        // hyphens in the prefix.
        var domainPrefix = request.DomainName.ToLower(CultureInfo.InvariantCulture).Replace(' ', '-');
        var domainLabel = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(request.DomainName.Replace('-', ' '));
        var identity = request.CreatedBy ?? CommitIdentity.Anonymous;

        var result = await _orchestrator.ExecuteInBranchAsync(
            request.Branch,
            identity,
            $"Create domain: {request.DomainName}",
            worktreePath =>
            {
                // The folder uses the raw name, not the prefix, so "Sales Ops" gets a folder with
                // a space and capitals while its prefix is "sales-ops".
                var domainPath = Path.Combine(worktreePath, "domains", request.DomainName);
                // An existing folder yields a Conflict error, and nothing is written. Whether the
                // branch is null decides which message wording is used.
                if (Directory.Exists(domainPath))
                    return Result.Failure<string>(DomainErrors.DomainAlreadyExists(request.DomainName, request.Branch));

                Directory.CreateDirectory(domainPath);

                var ontology = CreateRootOntologyContent(domainPrefix, domainLabel, request.Description, request.Libraries);
                File.WriteAllText(Path.Combine(domainPath, "ontology.jsonld"), ontology);

                return Result.Success(_resolver.GetDomainPath(request.DomainName));
            },
            cancellationToken);

        if (result.IsSuccess)
            _logger.LogInformation("Created domain {Domain}", request.DomainName);

        return result;
    }

    // The minimal-but-complete root ontology for a fresh domain: declare the
    // domain prefix, import its libraries, and carry no instances.
    private static string CreateRootOntologyContent(
        string domainPrefix,
        string domainLabel,
        string? description,
        IReadOnlyList<string>? libraries)
    {
        var node = new Dictionary<string, object?>
        {
            ["@id"] = $"urn:atlas:ontology:{domainPrefix}",
            ["@type"] = "owl:Ontology",
            ["rdfs:label"] = $"{domainLabel} Domain",
        };
        // A blank description leaves rdfs:comment out of the node entirely. Any other description
        // is trimmed first.
        if (!string.IsNullOrWhiteSpace(description))
            node["rdfs:comment"] = description.Trim();

        var document = new Dictionary<string, object?>
        {
            ["@context"] = BuildContext(domainPrefix, libraries),
            ["@graph"] = new object?[] { node },
        };

        return JsonSerializer.Serialize(document, JsonOptions);
    }

    // Imports come first, followed by the domain's own prefix declaration.
    private static List<object?> BuildContext(string domainPrefix, IReadOnlyList<string>? libraries)
    {
        var context = new List<object?>();
        // Ordinal comparison removes exact duplicates only. For libraries
        // ["geo","atlas-core","geo"], the context is atlas-core, geo, then the prefix object.
        // "Atlas-Core" would still be added as a separate entry.
        var imported = new HashSet<string>(StringComparer.Ordinal);

        void AddImport(string library)
        {
            // The path climbs from domains/{Name}/ontology.jsonld up two levels to the worktree
            // root, then into libraries.
            if (imported.Add(library))
                context.Add($"../../libraries/{library}.jsonld");
        }

        AddImport(AtlasCore);
        if (libraries is not null)
            foreach (var lib in libraries)
                AddImport(lib);

        // The IRI ends in ':' so that a term such as prefix:Thing expands to
        // urn:atlas:ontology:prefix:Thing.
        context.Add(new Dictionary<string, string> { [domainPrefix] = $"urn:atlas:ontology:{domainPrefix}:" });

        return context;
    }
}
