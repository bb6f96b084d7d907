/*
 * Raised when a domain directory holds neither ontology.jsonld nor any top-level .jsonld file; it
 * carries the searched directory path.
 */
using System;

namespace Selravo.Atlas.Infrastructure.Persistence;

public sealed class DomainEntryPointNotFoundException : InvalidOperationException
{
    public DomainEntryPointNotFoundException(string directoryPath)
        : base($"No ontology.jsonld or .jsonld entry point found in: {directoryPath}")
    {
        DirectoryPath = directoryPath;
    }

    public string DirectoryPath { get; }
}
