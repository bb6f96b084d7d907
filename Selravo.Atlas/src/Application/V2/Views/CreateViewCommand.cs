using Selravo.Atlas.Infrastructure.Views;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Views;

/// <summary>Explicitly creates a view.</summary>
public record CreateViewCommand(string Domain, string Name, string Cypher) : ICommand<ViewRecord>;
