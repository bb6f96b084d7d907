/*
 * Handles deleting a visual by its id: the handler awaits the visual configuration provider's
 * delete and returns that result unchanged.
 */
using FluentValidation;
using MediatR;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Services;

namespace Selravo.Explorer.Application.Trends;

public record DeleteVisualCommand(string Id) : ICommand;

internal sealed class DeleteVisualCommandHandler(VisualConfigurationProvider provider)
  : IRequestHandler<DeleteVisualCommand, Result>
{
  private readonly VisualConfigurationProvider _provider = provider;

  /// <summary>
  /// The id is passed through as given, so an empty or unknown id is left to the provider.
  /// </summary>
  public async Task<Result> Handle(DeleteVisualCommand command, CancellationToken ct)
  {
    var result = await _provider.DeleteVisualAsync(command.Id, ct);
    return result;
  }
}
