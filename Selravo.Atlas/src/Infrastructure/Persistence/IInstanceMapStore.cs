/*
 * Holds the instance maps of one loaded domain, grouped by file name. A domain is loaded from a
 * path or from a content source, and SaveAll writes it to a directory. IsDirty, LastSavedAt and
 * the Loaded properties describe the current state. Maps are addressed by file name plus id, while
 * InstanceMapExists and FindFileContaining search by id alone across all files.
 */
using System;
using System.Collections.Generic;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Persistence;

public interface IInstanceMapStore
{
    bool IsDirty { get; }
    DateTime? LastSavedAt { get; }
    string? CurrentDomainName { get; }
    string? LoadedInstancesDirectory { get; }
    string LoadedInstancesPrefix { get; }
    IContentSource? LoadedFrom { get; }

    void LoadDomain(string domainPath, string? domainName = null);
    public void LoadDomain(IContentSource source, string domainRelativePath, string? domainName = null);
    void SaveAll(string instancesDirectory);
    void Clear();

    IEnumerable<string> GetFiles();
    bool FileExists(string fileName);
    void CreateFile(string fileName);
    void DeleteFile(string fileName);

    IEnumerable<InstanceMapDefinition> GetInstanceMaps(string fileName);
    InstanceMapDefinition? GetInstanceMap(string fileName, string id);
    bool InstanceMapExists(string id);
    string? FindFileContaining(string id);
    void AddInstanceMap(string fileName, InstanceMapDefinition definition);
    void RemoveInstanceMap(string fileName, string id);
    /// <summary>
    /// Update returns a bool, unlike the void add and remove calls, so a caller can tell whether
    /// the change applied.
    /// </summary>
    bool UpdateInstanceMap(string fileName, string id, UpdateInstanceMapRequest update);

    IEnumerable<InstanceMapDefinition> GetAllInstanceMaps();
}
