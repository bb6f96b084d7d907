using Selravo.Core.Application.Abstractions.Commands;

namespace Selravo.Atlas.Application.V2.Domains.InstanceMaps;

/// <summary>
/// Deletes one instance-map file under the domain's <c>InstanceMaps</c> root.
/// </summary>
public record DeleteInstanceMapFileCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    string FileName) : ICommand;
