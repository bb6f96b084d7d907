/*
 * Validates a source update against the plugin module registered for the stored source's type. It
 * loads the source, picks the module, binds Details to that module's details type and reports
 * binding or module errors under "Details".
 */
using FluentValidation;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Endpoints;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Validators;

internal sealed class UpdateSourceRequestValidator : AbstractValidator<UpdateSourceRequest>
{
    public UpdateSourceRequestValidator (
        SourceOrchestrator orchestrator,
        IEnumerable<ISourcePluginModule> modules)
    {
        // Built once per validator instance; ToDictionary throws if two modules share a TypeName,
        // ignoring case.
        Dictionary<string, ISourcePluginModule> moduleMap = modules.ToDictionary (m => m.TypeName, m => m, StringComparer.OrdinalIgnoreCase);

        RuleFor (x => x.Name)
            .NotEmpty ().WithMessage ("Name must not be empty.");

        RuleFor (x => x)
            .CustomAsync (async (req, ctx, ct) =>
            {
                Result<Shared.Source> sourceResult = await orchestrator.GetAsync (req.SourceId, ct);

                // An unknown source, or a type with no registered module, adds no failure here, so
                // in those cases only Name is checked.
                if (!sourceResult.IsSuccess)
                {
                    return;
                }

                if (!moduleMap.TryGetValue (sourceResult.Value.Type, out ISourcePluginModule? module))
                {
                    return;
                }

                SourceDetails? details = SourceDetailsDeserializer.TryDeserialize (req.Details, module);

                // A binding failure yields a single message and skips the module's own checks.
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
