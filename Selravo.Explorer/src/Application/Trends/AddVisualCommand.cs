/*
 * Handles a request to add a visual by awaiting the visual configuration provider and returning
 * its result, a string on success, without changes.
 */
using FluentValidation;
using MediatR;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Trends;

public record AddVisualCommand(IVisual Visual) : ICommand<string>;

internal sealed class AddVisualCommandHandler(VisualConfigurationProvider provider)
  : IRequestHandler<AddVisualCommand, Result<string>>
{
  private readonly VisualConfigurationProvider _provider = provider;

  /// <summary>
  /// Nothing is checked here, so any failure comes from the provider's Result.
  /// </summary>
  public async Task<Result<string>> Handle(AddVisualCommand command, CancellationToken ct)
  {
    var Result = await _provider.AddVisualAsync(command.Visual, ct);
    return Result;
  }
}
