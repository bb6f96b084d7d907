using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Atlas.Infrastructure.Compilation;

namespace Selravo.Atlas.Application.V2.Domains.Compilation;

/// <summary>
/// Compile a domain's ontology for a branch. <paramref name="Automatic"/> distinguishes background
/// auto-compiles from explicit ones.
/// </summary>
public record CompileDomainCommand(
    string Domain,
    string Branch,
    bool Automatic = false) : ICommand<CompileResult>;
