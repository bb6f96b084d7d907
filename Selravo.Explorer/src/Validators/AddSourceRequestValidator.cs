using FluentValidation;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Validators;

/// <summary>
/// The checks the UI runs before a source is created: a name that is set and not taken, a known
/// type, and details that bind to the type's details and pass its own checks.
/// </summary>
internal sealed class AddSourceRequestValidator : AbstractValidator<AddSourceRequest>
{
    public AddSourceRequestValidator (
        SourceConfigService config,
        IEnumerable<ISourcePluginModule> modules)
    {
        // Type names match without regard to case, as the orchestrator resolves them.
        Dictionary<string, ISourcePluginModule> moduleMap = modules.ToDictionary (m => m.TypeName, m => m, StringComparer.OrdinalIgnoreCase);

        RuleFor (x => x.Name)
            .NotEmpty ().WithMessage ("Name must not be empty.");

        // Names are compared case-insensitively, as the store compares them.
        RuleFor (x => x.Name)
            .Must (name => !config.GetSourceRecords ().Any (r => string.Equals (r.Name, name, StringComparison.OrdinalIgnoreCase)))
            .WithMessage (x => $"A source named '{x.Name}' already exists.")
            .When (x => !string.IsNullOrEmpty (x.Name));

        RuleFor (x => x.Type)
            .Must (type => type is not null && moduleMap.ContainsKey (type))
            .WithMessage (x => $"Unknown source type '{x.Type}'.");

        RuleFor (x => x)
            .Custom ((req, ctx) =>
            {
                if (req.Type is null || !moduleMap.TryGetValue (req.Type, out ISourcePluginModule? module))
                {
                    return;
                }

                // Bound the way the orchestrator binds it, with the create-time modes filled in.
                SourceDetails? details = SourceDetailsDeserializer.TryDeserialize (
                    SourceOrchestrator.WithCreateModes (module, req.Details), module);

                if (details is null)
                {
                    ctx.AddFailure ("Details", $"Details could not be parsed as '{module.DetailsType.Name}'.");
                    return;
                }

                foreach (string error in module.ValidateDetails (details))
                {
                    ctx.AddFailure ("Details", error);
                }
            });
    }
}
