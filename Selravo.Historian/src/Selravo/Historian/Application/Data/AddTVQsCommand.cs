/*
 * Carries a list of TVQs for one tag in a named dataset, as a command whose handler answers with a
 * WriteResult.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Shared;
using Selravo.Storage;

namespace Selravo.Historian.Application.Data;

public record AddTVQsCommand(string Dataset, string Tagname, List<TVQ> TVQs) : ICommand<WriteResult>;
