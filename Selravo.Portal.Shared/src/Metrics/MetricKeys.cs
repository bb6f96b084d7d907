namespace Selravo.Portal.Shared.Metrics;

/// <summary>
/// Reported metric dictionary keys for instance consumption.
/// </summary>
public static class MetricKeys
{
    /// <summary>
    /// Dataset count. Counts repositories.
    /// </summary>
    public const string Datasets = "Datasets";

    /// <summary>
    /// Metadata tag count.
    /// </summary>
    public const string Tags = "Tags";

    /// <summary>
    /// Streaming collector count.
    /// </summary>
    public const string Collectors = "Collectors";

    /// <summary>
    /// Reads per second throughput.
    /// </summary>
    public const string Reads = "Reads per second";

    /// <summary>
    /// Writes per second throughput.
    /// </summary>
    public const string Writes = "Writes per second";

    /// <summary>
    /// Metadata type library count. Counts type libraries.
    /// </summary>
    public const string Types = "Types";

    /// <summary>
    /// Instance count. Counts connected instances.
    /// </summary>
    public const string Instances = "Instances";

    /// <summary>
    /// Domain count. Counts application contexts and security scopes.
    /// </summary>
    public const string Domains = "Domains";

    /// <summary>
    /// Library count. Grouped metadata columns applied to repositories.
    /// </summary>
    public const string Libraries = "Libraries";

    /// <summary>
    /// Entity type count. Metadata for entity instances.
    /// </summary>
    public const string EntityTypes = "EntityTypes";

    /// <summary>
    /// Relationship type count. Metadata for instance relationships.
    /// </summary>
    public const string RelationshipTypes = "RelationshipTypes";

    /// <summary>
    /// Property type count. Metadata for additional measured properties.
    /// </summary>
    public const string PropertyTypes = "PropertyTypes";

    /// <summary>
    /// Entity count. Instances of metadata entity types.
    /// </summary>
    public const string Entities = "Entities";

    /// <summary>
    /// Relationship count. Links between entity instances.
    /// </summary>
    public const string Relationships = "Relationships";

    /// <summary>
    /// Instance property count. Additional measurable values on entities.
    /// </summary>
    public const string InstanceProperties = "InstanceProperties";

    /// <summary>
    /// Egress entitlement count.
    /// </summary>
    public const string Egress = "Egress";

    /// <summary>
    /// Replication target count.
    /// </summary>
    public const string Targets = "Targets";

    /// <summary>
    /// Pulse client count.
    /// </summary>
    public const string Clients = "Clients";

    /// <summary>
    /// Pulse user count.
    /// </summary>
    public const string Users = "Users";

    /// <summary>
    /// Pulse identity provider count.
    /// </summary>
    public const string IdPs = "IdPs";

    /// <summary>
    /// Gage enabled flag.
    /// </summary>
    public const string GageEnabled = "Gage Enabled";

    /// <summary>
    /// Gage usage.
    /// </summary>
    public const string GageUsage = "Gage Usage";

    /// <summary>
    /// Pulse-family configured client count.
    /// </summary>
    public const string PulseClientsConfigured = "Clients:Configured";

    /// <summary>
    /// Pulse-family configured user count.
    /// </summary>
    public const string PulseUsersConfigured = "Users:Configured";
}
