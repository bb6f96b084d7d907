using Microsoft.Extensions.Caching.Memory;

using Selravo.Core.Domain.Storage;
using Selravo.Pulse.Domain.Auth;
using Selravo.Pulse.Domain.Clients;
using Selravo.Pulse.Domain.Instances;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Domain.Messages;
using Selravo.Pulse.Domain.Licenses;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Storage.Gage;

namespace Selravo.Pulse;

/// <summary>
/// Defines the contract for the central data storage service within the Pulse server.
/// Provides access to various data stores like keys, users, clients, instances, and messages.
/// </summary>
public interface IPulse : IDisposable
{
    /// <summary>
    /// Gets the persistent serial number of the Pulse instance.
    /// </summary>
    string Serial { get; }

    /// <summary>
    /// Gets the name of this Pulse instance.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the description of this Pulse instance.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Gets the date and time when this Pulse instance was created.
    /// </summary>
    DateTime Created { get; }

    /// <summary>
    /// Persists this Pulse instance's own Name and Description.
    /// </summary>
    void SaveInstanceDetails(string name, string description);

    /// <summary>
    /// Gets the root path for data storage.
    /// </summary>
    string DataPath { get; }

    /// <summary>
    /// Gets the cache for codes.
    /// </summary>
    MemoryCache Codes { get; }

    /// <summary>
    /// Gets the storage for cryptographic keys.
    /// </summary>
    IStorage<Key, string> Keys { get; }

    /// <summary>
    /// Gets the storage for tokens.
    /// </summary>
    IStorage<Token, string> Tokens { get; }

    /// <summary>
    /// Gets the storage for client information.
    /// </summary>
    IStorage<Client, string> Clients { get; }

    /// <summary>
    /// Gets the storage for user accounts.
    /// </summary>
    IStorage<User, string> Users { get; }

    /// <summary>
    /// Gets the storage for connected component instance information.
    /// </summary>
    IStorage<Instance, string> Instances { get; }

    /// <summary>
    /// Gets the storage for instance relationships
    /// </summary>
    IStorage<InstanceRelationship, string> InstanceRelationships { get; }

    /// <summary>
    /// Gets the storage for license information.
    /// </summary>
    IStorage<License, string> Licenses { get; }

    /// <summary>
    /// Gets the storage for messages
    /// </summary>
    IStorage<Message, string> Messages { get; }

    /// <summary>
    /// Gets the storage for Gage external API provider definitions.
    /// </summary>
    IStorage<GageProvider, string> GageProviders { get; }

    /// <summary>
    /// Gets the storage for per-client Gage governance policies.
    /// </summary>
    IStorage<GageClientPolicy, string> GageClientPolicies { get; }

    /// <summary>
    /// Gets the storage for per-user Gage governance policies.
    /// </summary>
    IStorage<GageUserPolicy, string> GageUserPolicies { get; }

    /// <summary>
    /// Gets the Gage audit usage log.
    /// </summary>
    IGageUsageLog GageUsageLog { get; }

    /// <summary>
    /// Gets the per-client daily counter snapshot store.
    /// </summary>
    IGageCounterSnapshotStore GageClientCounters { get; }

    /// <summary>
    /// Gets the per-user daily counter snapshot store.
    /// </summary>
    IGageCounterSnapshotStore GageUserCounters { get; }
}
