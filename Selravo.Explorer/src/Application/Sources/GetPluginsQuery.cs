/*
 * Declares a parameterless query whose result is a list of plugin responses.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Sources;

public sealed record GetPluginsQuery : IQuery<IList<PluginResponse>>;
