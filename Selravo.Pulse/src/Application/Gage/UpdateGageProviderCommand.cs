using System.Diagnostics.CodeAnalysis;
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>Updates the Gage model provider with the given id from the supplied request.</summary>
public record UpdateGageProviderCommand(string Id, GageProviderRequest Request) : ICommand<GageProviderDto>;
