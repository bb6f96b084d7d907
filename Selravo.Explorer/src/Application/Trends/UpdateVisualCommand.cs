/*
 * Handles updating a visual: the id and the new visual go to the visual configuration provider's
 * update, whose string result is returned unchanged.
 */
using FluentValidation;
using MediatR;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Trends;

public record UpdateVisualCommand(string Id, IVisual Visual) : ICommand<string>;

internal sealed class UpdateVisualCommandHandler(VisualConfigurationProvider provider)
  : IRequestHandler<UpdateVisualCommand, Result<string>>
{
  private readonly VisualConfigurationProvider _provider = provider;

  /// <summary>
  /// Nothing is validated here, so any failure comes from the provider's Result.
  /// </summary>
  public async Task<Result<string>> Handle(UpdateVisualCommand command, CancellationToken ct)
  {
    var Result = await _provider.UpdateVisualAsync(command.Id, command.Visual, ct);
    return Result;
  }
}
