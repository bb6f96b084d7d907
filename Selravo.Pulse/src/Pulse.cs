/*
 * Builds and holds the server's persisted state. The constructor resolves a configuration
 * directory and a data directory, creates them, and then opens each file-backed store in a fixed
 * order, seeding defaults into some stores when they start empty. Desired state (clients, users,
 * providers, policies) goes under the configuration directory, and runtime state (keys, tokens,
 * instances, licenses, messages, usage and counters) goes under the data directory. Every store
 * call is blocked on synchronously because a constructor cannot await. A failure at any step logs
 * a critical message and returns, so that store and every later one stay unassigned.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Licensing;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Storage.Gage;

namespace Selravo.Pulse;

/// <summary>
/// Built once with a logger factory, configuration and a MediatR sender. Its properties hand the
/// opened stores to callers, so they are only usable when the constructor ran to completion.
/// </summary>
public sealed class Pulse : IPulse, IDisposable
{
    #region Internals

    /// <summary>
    /// Passed as the first argument of every log message, to the path resolver and to InstanceInfo,
    /// so all of them are keyed by the same component name.
    /// </summary>
    private const string Component = "Pulse";
    /// <summary>
    /// Assigned only when the "Config" setting resolves. Later uses carry the null-forgiving
    /// operator and assume construction got past this step.
    /// </summary>
    private readonly string _configPath;
    /// <summary>
    /// Assigned only when the "Data" setting resolves. DataPath, SaveInstanceDetails and every
    /// data-side store read it.
    /// </summary>
    private readonly string _dataPath;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly IDisposable _configurationReload;
    private readonly MediatR.ISender _sender;
    /// <summary>
    /// Created by the field initializer rather than in the constructor, so Codes returns a working
    /// cache even when the constructor stops early.
    /// </summary>
    private readonly MemoryCache _codes = new MemoryCache(new MemoryCacheOptions());
    /// <summary>
    /// Not readonly because SaveInstanceDetails swaps in the record returned by InstanceInfo.Save,
    /// so later reads of Name and Description see the change at once.
    /// </summary>
    private InstanceInfo _instanceInfo;
    private readonly Selravo.Pulse.Storage.KeyStorage _keys;
    private readonly Selravo.Pulse.Storage.TokenStorage _tokens;
    private readonly Selravo.Pulse.Storage.ClientStorage _clients;
    private readonly Selravo.Pulse.Storage.UserStorage _users;
    private readonly Selravo.Pulse.Storage.InstanceStorage _instances;
    private readonly Selravo.Pulse.Storage.InstanceRelationshipStorage _instanceRelationships;
    private readonly Selravo.Pulse.Storage.LicenseStorage _licenses;
    private readonly Selravo.Pulse.Storage.MessageStorage _messages;
    private readonly GageProviderStorage _gageProviders;
    private readonly GageClientPolicyStorage _gageClientPolicies;
    private readonly GageUserPolicyStorage _gageUserPolicies;
    private readonly GageUsageLog _gageUsageLog;
    /// <summary>
    /// This field and the next are the same storage type. They are told apart only by the file each
    /// one opens, client-counters.data or user-counters.data.
    /// </summary>
    private readonly GageCounterSnapshotStorage _gageClientCounters;
    private readonly GageCounterSnapshotStorage _gageUserCounters;

    public Pulse(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, Microsoft.Extensions.Configuration.IConfiguration configuration, MediatR.ISender sender)
    {
        _logger = loggerFactory.CreateLogger<Pulse>();
        _configuration = configuration;
        // ChangeToken.OnChange takes a fresh reload token after each change fires, so
        // OnConfigurationLoad runs on every reload, not just the first. This is registered before
        // any path checks, so it stays active even if startup stops early.
        _configurationReload = Microsoft.Extensions.Primitives.ChangeToken.OnChange(() => _configuration.GetReloadToken(), OnConfigurationLoad);
        _sender = sender;

        _logger.LogInformation("{Component} starting ...", Component);

        // Settings
        var settings = Selravo.Core.Configuration.SelravoPathResolver.Resolve(_configuration.GetValue<string?>("Settings"), Component, "Settings");
        // Unlike Config and Data, the Settings and Logs paths are only logged. A null result here
        // does not stop startup.
        _logger.LogInformation("{Component} '{Setting}' path configured as {Path}", Component, "Settings", settings);

        // Configuration
        _configPath = Selravo.Core.Configuration.SelravoPathResolver.Resolve(_configuration.GetValue<string?>("Config"), Component, "Config");
        // Config is required because clients, users, providers and policies all live under it.
        // Without it the constructor returns before any store is opened.
        if (_configPath == null)
        {
            _logger.LogCritical("{Component} '{Setting}' is not configured", Component, "Config");
            return;
        }

        _logger.LogInformation("{Component} '{Setting}' path set to {Path}", Component, "Config", _configPath);

        try
        {
            // CreateDirectory does nothing when the directory already exists and creates any
            // missing parent directories. Only a real failure, such as denied access, reaches the
            // catch.
            Directory.CreateDirectory(_configPath);
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to create path {Path}: {Exception}", Component, _configPath, e.Message);
            return;
        }

        // Data
        _dataPath = Selravo.Core.Configuration.SelravoPathResolver.Resolve(_configuration.GetValue<string?>("Data"), Component, "Data");
        // Data is checked the same way as Config. Every store from Keys onward except Clients,
        // Users, providers and policies depends on it.
        if (_dataPath == null)
        {
            _logger.LogCritical("{Component} '{Setting}' is not configured", Component, "Data");
            return;
        }

        _logger.LogInformation("{Component} '{Setting}' path set to {Path}", Component, "Data", _dataPath);

        try
        {
            Directory.CreateDirectory(_dataPath);
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to create path {Path}: {Exception}", Component, _dataPath, e.Message);
            return;
        }

        // Logs
        var logs = Selravo.Core.Configuration.SelravoPathResolver.Resolve(_configuration.GetValue<string?>("Logs"), Component, "Logs");
        _logger.LogInformation("{Component} '{Setting}' path configured as {Path}", Component, "Logs", logs);

        // Resolve the hosted portal connection
        var portal = Selravo.Portal.Client.CloudPortal.Resolve(_configuration, false);
        var portalHost = portal.Host;
        var portalPort = portal.Port;
        var portalSecure = portal.UseTls;
        _logger.LogInformation("{Component} '{Setting}' configured as {Scheme}://{Host}:{Port}", Component, "Portal",
            portalSecure ? "https" : "http", portalHost, (object)portalPort);

        // The hosted portal connection is fixed (port 443, HTTPS).
        if (Selravo.Portal.Client.CloudPortal.HasIgnoredSettings(_configuration, false))
            _logger.LogWarning("{Component} ignores the '{Setting}' section in its configuration: this build always connects to {Host}:{Port}",
                Component, "Portal", "portal.hosted.example", (object)443);

        // Instance identity
        _instanceInfo = InstanceInfo.Initialize(_logger, Component, _dataPath!);

        // Initialize Keys
        try
        {
            // Keys are the first store opened and go in the data directory. A failure here leaves
            // every later store null.
            _keys = new Selravo.Pulse.Storage.KeyStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _dataPath!,
                File = "keys.data"
            });

            // InitAsync loads the file contents into the store. Count is read right after, so
            // loading must finish before the empty check.
            _keys.InitAsync().GetAwaiter().GetResult();

            // On a first run the key file is empty and one generated key is added, so the log
            // reports Count 1. If keys already exist they are kept as loaded.
            if (_keys.Count == 0)
            {
                var key = Selravo.Pulse.Domain.Auth.Key.Create();
                _keys.AddAsync(key).GetAwaiter().GetResult();

                _logger.LogInformation("{Component} created {Count} default {Type} in {Object}", Component, _keys.Count, "key", _keys.Filename);
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "Keys", e.Message);
            return;
        }

        // Initialize Tokens
        try
        {
            // Tokens start empty on a first run and are never seeded.
            _tokens = new Selravo.Pulse.Storage.TokenStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _dataPath!,
                File = "tokens.data"
            });

            _tokens.InitAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "Tokens", e.Message);
            return;
        }

        // Initialize Clients
        var createdSeedClients = false;  // first-run only: seeds the default Gage provider once
        // Declared outside the try block so the provider step below can read it.
        try
        {
            // Clients are stored under the configuration directory with a .config file name,
            // alongside users and the provider and policy files.
            _clients = new Selravo.Pulse.Storage.ClientStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _configPath!,
                File = "clients.config"
            });

            _clients.InitAsync().GetAwaiter().GetResult();
            // True only when clients.config loaded with no entries. The provider seeding below
            // keys off this flag instead of the provider store's own count. For example, deleting
            // only gage-providers.config does not bring the default provider back.
            createdSeedClients = _clients.Count == 0;

            if (createdSeedClients)
            {
                // Seed client - Historian
                var client = Selravo.Pulse.Domain.Clients.Client.Create("Historian");
                // Each seeded client gets its own localhost callback port. Historian uses 4512,
                // Collector 4522, Explorer 4532, Atlas 4552, Connect 4562 and Bridge 4572.
                client.RedirectUris.Add("https://localhost:4512/callback");
                // Audiences differ per client while grant types and scopes repeat. Historian lists
                // only Pulse, and later clients also list Historian, Atlas or both.
                client.Audiences.AddRange([ "Pulse" ]);
                client.GrantTypes.AddRange([ "client_credentials", "authorization_code", "refresh_token" ]);
                client.Scopes.AddRange([ "openid", "profile", "offline_access" ]);
                _clients.AddAsync(client).GetAwaiter().GetResult();

                // Seed client - Collector
                client = Selravo.Pulse.Domain.Clients.Client.Create("Collector");
                client.RedirectUris.Add("https://localhost:4522/callback");
                // Collector adds Historian to its audiences on top of Pulse, unlike the Historian
                // client above.
                client.Audiences.AddRange([ "Pulse", "Historian" ]);
                client.GrantTypes.AddRange([ "client_credentials", "authorization_code", "refresh_token" ]);
                client.Scopes.AddRange([ "openid", "profile", "offline_access" ]);
                _clients.AddAsync(client).GetAwaiter().GetResult();

                // Seed client - Atlas
                client = Selravo.Pulse.Domain.Clients.Client.Create("Atlas");
                client.RedirectUris.Add("https://localhost:4552/callback");
                client.Audiences.AddRange([ "Pulse", "Historian" ]);
                client.GrantTypes.AddRange([ "client_credentials", "authorization_code", "refresh_token" ]);
                client.Scopes.AddRange([ "openid", "profile", "offline_access" ]);
                _clients.AddAsync(client).GetAwaiter().GetResult();

                // Seed client - Connect
                client = Selravo.Pulse.Domain.Clients.Client.Create("Connect");
                client.RedirectUris.Add("https://localhost:4562/callback");
                // Connect lists the most audiences of any seeded client: Pulse, Atlas and
                // Historian.
                client.Audiences.AddRange([ "Pulse", "Atlas", "Historian" ]);
                client.GrantTypes.AddRange([ "client_credentials", "authorization_code", "refresh_token" ]);
                client.Scopes.AddRange([ "openid", "profile", "offline_access" ]);
                _clients.AddAsync(client).GetAwaiter().GetResult();

                // Seed client - Explorer
                client = Selravo.Pulse.Domain.Clients.Client.Create("Explorer");
                client.RedirectUris.Add("https://localhost:4532/callback");
                client.Audiences.AddRange([ "Pulse", "Historian", "Atlas" ]);
                client.GrantTypes.AddRange([ "client_credentials", "authorization_code", "refresh_token" ]);
                client.Scopes.AddRange([ "openid", "profile", "offline_access" ]);
                _clients.AddAsync(client).GetAwaiter().GetResult();

                // Seed client - Bridge
                client = Selravo.Pulse.Domain.Clients.Client.Create("Bridge");
                client.RedirectUris.Add("https://localhost:4572/callback");
                client.Audiences.AddRange([ "Pulse", "Atlas" ]);
                client.GrantTypes.AddRange([ "client_credentials", "authorization_code", "refresh_token" ]);
                client.Scopes.AddRange([ "openid", "profile", "offline_access" ]);
                _clients.AddAsync(client).GetAwaiter().GetResult();

                // Seed client - Privileged
                client = Selravo.Pulse.Domain.Clients.Client.Create("Pulse");
                client.Audiences.AddRange([ "Pulse" ]);
                client.GrantTypes.AddRange([ "client_credentials" ]);
                client.Scopes.AddRange([ "openid", "profile" ]);
                _clients.AddAsync(client).GetAwaiter().GetResult();

                // Count is read after all seven adds. On a clean first run it reports 7.
                _logger.LogInformation("{Component} created {Count} default {Type} in {Object}", Component, _clients.Count, "clients", _clients.Filename);
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "Clients", e.Message);
            return;
        }

        // Initialize Users
        try
        {
            // Users are kept in the configuration directory next to clients.
            _users = new Selravo.Pulse.Storage.UserStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _configPath!,
                File = "users.config"
            });

            _users.InitAsync().GetAwaiter().GetResult();

            // Create root user on first activation of the user storage
            if (_users.Count == 0)
            {
                // The seeded account is added only when the user file is empty. Once any user
                // exists it is never recreated, even if this account was later removed.
                var user = Selravo.Pulse.Domain.Users.User.Create("Administrator", "Pulse", "Administrator", "selravo", true);
                _users.AddAsync(user).GetAwaiter().GetResult();

                _logger.LogInformation("{Component} created {Count} default {Type} in {Object}", Component, _users.Count, "user", _users.Filename);
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "Users", e.Message);
            return;
        }

        // Initialize Instances
        try
        {
            // Instances, relationships, licenses and messages are opened with no seeding. They
            // start empty on a first run.
            _instances = new Selravo.Pulse.Storage.InstanceStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _dataPath!,
                File = "instances.data"
            });

            _instances.InitAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "Instances", e.Message);
            return;
        }

        // Initialize InstanceRelationships
        try
        {
            // Relationships are a separate file from instances. This constructor does nothing to
            // keep the two files consistent.
            _instanceRelationships = new Selravo.Pulse.Storage.InstanceRelationshipStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _dataPath!,
                File = "instance-relationships.data"
            });

            _instanceRelationships.InitAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "InstanceRelationships", e.Message);
            return;
        }

        // Initialize Licenses
        try
        {
            // Licenses are opened the same way. Any failure ends the constructor before Messages
            // and the Gage stores.
            _licenses = new Selravo.Pulse.Storage.LicenseStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _dataPath!,
                File = "licenses.data"
            });

            _licenses.InitAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "Licenses", e.Message);
            return;
        }

        // Initialize Messages
        try
        {
            _messages = new Selravo.Pulse.Storage.MessageStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _dataPath!,
                File = "messages.data"
            });

            _messages.InitAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "Messages", e.Message);
            return;
        }

        // Initialize Gage storage. Policies and explicit providers are desired
        // state, so they live under the mounted Pulse configuration. Usage and
        // operational snapshots are runtime state and stay in the data reserve.
        try
        {
            // Providers are desired state, so they go under the configuration directory, unlike
            // the usage and counter files further down.
            _gageProviders = new Selravo.Pulse.Storage.Gage.GageProviderStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _configPath!,
                File = "gage-providers.config"
            });
            _gageProviders.InitAsync().GetAwaiter().GetResult();
            // The provider is seeded only on the same run that seeded the clients. A restart with
            // both files present adds nothing.
            if (createdSeedClients)
            {
                // First-run built-in provider: the Anthropic driver only.
                var now = DateTime.UtcNow;
                // CreatedAt and UpdatedAt take the same captured instant, so a new record shows
                // equal timestamps. The single LogicalModel maps the Id that callers use to the
                // RealModelId sent to the backend.
                _gageProviders.AddAsync(new GageProvider
                {
                    Id = "anthropic",
                    DisplayName = "Anthropic",
                    Wire = GageWire.Anthropic,
                    Endpoint = "https://api.anthropic.com",
                    ApiKey = "",
                    Enabled = true,
                    Models = new List<LogicalModel>
                    {
                        new LogicalModel { Id = "claude", DisplayName = "Claude", RealModelId = "claude-sonnet-4-6" },
                    },
                    CreatedAt = now,
                    UpdatedAt = now,
                }).GetAwaiter().GetResult();
                // On this path the provider store was just opened and one provider was added. If
                // the file already held entries, Count includes them too.
                _logger.LogInformation("{Component} created {Count} default {Type} in {Object}", Component, _gageProviders.Count, "Gage provider", _gageProviders.Filename);
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "GageProviders", e.Message);
            return;
        }

        try
        {
            _gageClientPolicies = new Selravo.Pulse.Storage.Gage.GageClientPolicyStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _configPath!,
                File = "gage-client-policies.config"
            });
            _gageClientPolicies.InitAsync().GetAwaiter().GetResult();
            // Policies are seeded by their own emptiness, unlike the provider. Deleting
            // gage-client-policies.config makes the next start add ClientDefault again.
            if (_gageClientPolicies.Count == 0)
            {
                // The default policy is built from the current UTC time, so its timestamps show
                // the start at which it was seeded.
                _gageClientPolicies.AddAsync(GageDefaultPolicies.ClientDefault(DateTime.UtcNow)).GetAwaiter().GetResult();
                _logger.LogInformation("{Component} created {Count} default {Type} in {Object}", Component, _gageClientPolicies.Count, "Gage client policy", _gageClientPolicies.Filename);
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "GageClientPolicies", e.Message);
            return;
        }

        try
        {
            _gageUserPolicies = new Selravo.Pulse.Storage.Gage.GageUserPolicyStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = _logger,
                Path = _configPath!,
                File = "gage-user-policies.config"
            });
            _gageUserPolicies.InitAsync().GetAwaiter().GetResult();
            // Same rule as the client policies: an empty user-policy file gets UserDefault, and a
            // non-empty one is left as loaded.
            if (_gageUserPolicies.Count == 0)
            {
                _gageUserPolicies.AddAsync(GageDefaultPolicies.UserDefault(DateTime.UtcNow)).GetAwaiter().GetResult();
                _logger.LogInformation("{Component} created {Count} default {Type} in {Object}", Component, _gageUserPolicies.Count, "Gage user policy", _gageUserPolicies.Filename);
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "GageUserPolicies", e.Message);
            return;
        }

        try
        {
            // The usage log takes the data/gage/usage directory rather than a single Mpac file. It
            // gets its own typed logger instead of the shared Pulse logger.
            _gageUsageLog = new Selravo.Pulse.Storage.Gage.GageUsageLog(
                Path.Combine(_dataPath!, "gage", "usage"),
                loggerFactory.CreateLogger<Selravo.Pulse.Storage.Gage.GageUsageLog>());
            // Both counter stores share the data/gage/state directory and differ only by file
            // name. Each gets a logger category named after its file, so their log lines can be
            // told apart.
            _gageClientCounters = new Selravo.Pulse.Storage.Gage.GageCounterSnapshotStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = loggerFactory.CreateLogger("Gage.Storage.client-counters.data"),
                Path = Path.Combine(_dataPath!, "gage", "state"),
                File = "client-counters.data"
            });
            _gageUserCounters = new Selravo.Pulse.Storage.Gage.GageCounterSnapshotStorage(new Selravo.Core.Storage.Mpac.MpacStorageOptions
            {
                Logger = loggerFactory.CreateLogger("Gage.Storage.user-counters.data"),
                Path = Path.Combine(_dataPath!, "gage", "state"),
                File = "user-counters.data"
            });
        }
        catch (Exception e)
        {
            // This single catch covers all three runtime stores. If one fails, the ones built
            // after it in the block stay null too.
            _logger.LogCritical("{Component} failed to initialize {Storage}: {Exception}", Component, "GageRuntimeStores", e.Message);
            return;
        }

        // Initialization complete
        _logger.LogInformation("{Component} started", Component);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Serial, Name, Description and Created all read _instanceInfo, which is only set once the
    /// data path has been resolved and created.
    /// </summary>
    public string Serial => _instanceInfo.Serial;
    /// <summary>
    /// Computed on every read from the current record, so a rename made through SaveInstanceDetails
    /// shows up without a restart.
    /// </summary>
    public string Name => _instanceInfo.DisplayName(Component);
    public string? Description => _instanceInfo.Description;
    public DateTime Created => _instanceInfo.Created;

    /// <summary>Persists an administrator rename or description change; takes effect in this process.</summary>
    public void SaveInstanceDetails(string? name, string? description)
        => _instanceInfo = InstanceInfo.Save(Component, _dataPath!,
            string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            string.IsNullOrWhiteSpace(description) ? null : description.Trim());

    /// <summary>Path to the data directory</summary>
    public string DataPath => _dataPath!;

    /// <summary>In-memory cache of codes</summary>
    public MemoryCache Codes => _codes;

    /// <summary>Encryption keys for signing tokens</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Auth.Key, string> Keys => _keys;

    /// <summary>Persistent token storage</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Auth.Token, string> Tokens => _tokens;

    /// <summary>Application connections</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Clients.Client, string> Clients => _clients;

    /// <summary>User accounts</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Users.User, string> Users => _users;

    /// <summary>Registered instances</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Instances.Instance, string> Instances => _instances;

    /// <summary>Relationships between instances</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Instances.InstanceRelationship, string> InstanceRelationships => _instanceRelationships;

    /// <summary>License records</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Licenses.License, string> Licenses => _licenses;

    /// <summary>Stored messages</summary>
    public Selravo.Core.Domain.Storage.IStorage<Selravo.Pulse.Domain.Messages.Message, string> Messages => _messages;

    /// <summary>Backend providers, including secret-bearing configuration.</summary>
    public Selravo.Core.Domain.Storage.IStorage<GageProvider, string> GageProviders => _gageProviders;

    /// <summary>Reusable client policies.</summary>
    public Selravo.Core.Domain.Storage.IStorage<GageClientPolicy, string> GageClientPolicies => _gageClientPolicies;

    /// <summary>Reusable user policies.</summary>
    public Selravo.Core.Domain.Storage.IStorage<GageUserPolicy, string> GageUserPolicies => _gageUserPolicies;

    /// <summary>Usage log.</summary>
    public IGageUsageLog GageUsageLog => _gageUsageLog;

    /// <summary>Snapshot store for client counters.</summary>
    public IGageCounterSnapshotStore GageClientCounters => _gageClientCounters;

    /// <summary>Snapshot store for user counters.</summary>
    public IGageCounterSnapshotStore GageUserCounters => _gageUserCounters;

    #endregion

    public void Dispose()
    {
    }

    /// <summary>
    /// Called on each configuration reload and only writes a debug message. Paths and stores fixed
    /// by the constructor are not re-resolved or reopened.
    /// </summary>
    private void OnConfigurationLoad()
    {
        _logger.LogDebug("{Component} configuration reloaded", Component);
    }
}
