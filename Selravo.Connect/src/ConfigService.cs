#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;
using Selravo.Core.Configuration.Sections;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Connect.Configuration;
using Selravo.Connect.Migration;

namespace Selravo.Connect;

/// <summary>
/// Loads and saves per-instance connector configuration from the Config folder.
/// <para>
/// The host-wide atlas table lives in its own file (atlas.config), keyed by each atlas's surrogate id, so a connector's atlas link
/// survives any alias edit. connector.config holds the <c>connectors</c> collection, keyed by each instance's surrogate id, whose
/// per-connector <c>config</c> block is the connector's own payload.
/// </para>
/// </summary>
public sealed class ConfigService : IDisposable
{
	private const string Component = "ConfigService";
	private const string ConnectorsConfigFile = "connector.config";
	private const string AtlasesConfigFile = "atlas.config";
	private readonly ILogger<ConfigService> _logger;
	private readonly IConfiguration _configuration;
	private readonly IDisposable _configurationReload;
	private readonly string _configPath;
	private readonly Func<string, SemVer> _currentSchemaVersion;

	/// <summary>
	/// Set while this service writes either file: the configuration reload those writes provoke must not re-merge
	/// the file into the live table. `volatile` so the reload thread sees it without taking the save lock.
	/// </summary>
	private volatile bool _selfSaving;
	/// <summary>
	/// The last atlas.config body this service wrote, so the configuration reload its own write provoked recognizes
	/// itself rather than re-merging its own write.
	/// </summary>
	private string _atlasesWritten;

	/// <summary>
	/// Raised after config is applied, so a consumer that caches no view of config (it reads <see cref="Atlases"/> /
	/// <see cref="Connectors"/> straight off this service) can just rebuild itself.
	/// </summary>
	public event EventHandler ConfigChanged;

	/// <summary>
	/// Ids compare with ordinal ==, so "Abc" and "abc" are different instances.
	/// </summary>
	public ConnectorInstanceConfig FindById(string id) =>
		Connectors.FirstOrDefault(c => c.Id == id);

	/// <summary>
	/// An id match wins over an alias match. If one atlas's alias equals another atlas's id, the
	/// token resolves to the atlas holding that id.
	/// </summary>
	public AtlasConfig FindAtlas(string idOrAlias) =>
		Atlases.FirstOrDefault(a => string.Equals(a.Id, idOrAlias, StringComparison.Ordinal))
		// Atlas resolution accepts a surrogate id or the bare alias; alias matching ignores case.
		?? Atlases.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Alias) &&
		                                string.Equals(a.Alias, idOrAlias, StringComparison.OrdinalIgnoreCase));

	/// <summary>The surrogate id of the atlas named by <paramref name="idOrAlias"/>, or the input unchanged when no atlas matches.</summary>
	private string ResolveAtlasId(string idOrAlias) =>
		FindAtlas(idOrAlias)?.Id ?? idOrAlias;

	/// <summary>The certificate store root, resolved from the `Certificates` setting.</summary>
	public string CertificatesPath { get; }

	// Session state. Each list is swapped whole on reload, so a reader never observes a partly rebuilt list.
	public List<AtlasConfig> Atlases { get; private set; } = new();
	public List<ConnectorInstanceConfig> Connectors { get; private set; } = new();
	private readonly SemaphoreSlim _reloadGate = new(1, 1);
	/// <summary>
	/// Serializes the connector.config and atlas.config saves against each other and against the reload.
	/// </summary>
	private readonly SemaphoreSlim _saveLock = new(1, 1);

	public ConfigService(ILogger<ConfigService> logger, IConfiguration configuration,
		System.Collections.Generic.IEnumerable<IPluginSchemaMigrations> schemaChains = null)
	{
		_logger = logger;
		_configuration = configuration;
	// #1325 editor gate: the host's record holders use it to restamp a document the editor left behind the release.
	_currentSchemaVersion = ConnectorConfigSchemas.CurrentVersionResolver(schemaChains ?? System.Array.Empty<IPluginSchemaMigrations>());

		// Config + certificate paths flow in through the namespaced `Connector` root.
		_configPath = SelravoPathResolver.Resolve(configuration.GetValue<string>("Config"), "Connector", "Config");
		CertificatesPath = SelravoPathResolver.Resolve(configuration.GetValue<string>("Certificates"), "Connector", "Certificates");

		// ChangeToken.OnChange supports multiple callback registrations,
		// unlike the single-callback IConfiguration.OnReload()
		_configurationReload = ChangeToken.OnChange(
			() => _configuration.GetReloadToken(),
			async () => await OnConfigurationChangedAsync());

		// Initial load
		_ = OnConfigurationChangedAsync();
	}

	/// <summary>
	/// Runs once from the constructor without being awaited, so Atlases and Connectors start empty
	/// and are filled when this first pass finishes. It then runs again on every configuration
	/// reload token.
	/// </summary>
	private async Task OnConfigurationChangedAsync()
	{
		// Any reload that arrives while a save holds the flag returns at once; the saving method
		// keeps the in-memory state itself. The flag is read without the lock, so a reload that
		// passes this check just before a save sets it still goes on, and then waits on the save
		// lock.
		if (_selfSaving)
		{
			return;
		}
		// A reload that finds the previous one still running just skips: a change can provoke more than one token event,
		// and the read still in flight carries whatever the changed file settled on.
		if (!await _reloadGate.WaitAsync(0))
		{
			return;
		}
		try
		{
			// This is taken inside the reload gate, so both lists are replaced while no save is
			// reading or rewriting the files.
			await _saveLock.WaitAsync();
			try
			{
				// Only a body written by someone other than this service is read back into
				// Atlases. A reload provoked by this service's own atlas save keeps the in-memory
				// table, which already holds the edit. Before the first save, _atlasesWritten is
				// null, so the file is always read.
				if (!AtlasesFileIsOurLastWrite())
				{
					// Keyed Id->Value; an id-less record is discarded.
					Atlases = _configuration.GetSection("atlases").GetChildren()
						.Select(section => BuildAtlas(section, _logger, Path.Combine(_configPath, AtlasesConfigFile))).Where(a => !string.IsNullOrWhiteSpace(a.Id)).ToList();
				}
				// The `connectors` block is keyed Id->Value, so `GetChildren()` yields one section per instance keyed by its surrogate id.
				var instances = _configuration.GetSection("connectors").GetChildren()
					// A numeric key means the collection is still the retired array shape - refuse to construct it.
					.Where(IsSurrogateKeyed).Select(BuildInstance).ToList();
				// The list is assigned whole rather than cleared and refilled, so a reader still
				// enumerating the old list sees it unchanged.
				Connectors = instances;
			}
			finally
			{
				_saveLock.Release();
			}
			_logger.LogInformation("{Component} loaded {AtlasCount} atlas(es), {ConnectorCount} connector(s)",
				Component, Atlases.Count, Connectors.Count);
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			// The failure is logged and swallowed, so the change-token callback never throws. The
			// previous Atlases and Connectors stay in place, and returning here skips
			// ConfigChanged.
			_logger.LogCritical(ex, "{Component} configuration could not be loaded: {Exception}", Component, ex.Message);
			return;
		}
#pragma warning restore CA1031
		finally
		{
			// Releasing in finally means a failed load never leaves every later reload skipped.
			_reloadGate.Release();
		}

		// Raised outside the reload gate: a consumer that re-enters a reload or a save must not deadlock against it.
		ConfigChanged?.Invoke(this, EventArgs.Empty);
	}

	public void Dispose()
	{
		_configurationReload.Dispose();
		_reloadGate.Dispose();
		_saveLock.Dispose();
	}

	/// <summary>
	/// Whether a <c>connector.config</c> entry is keyed by a surrogate id rather than a position index. A numeric key is a stale
	/// array-shaped file to refuse and report rather than a shape to migrate at load.
	/// </summary>
	private bool IsSurrogateKeyed(IConfigurationSection section)
	{
		// Any key that is not an integer is taken as a surrogate id. Keys such as "0" and "1" are
		// what the configuration binder produces from a JSON array, which is the layout refused
		// here.
		if (!int.TryParse(section.Key, out _))
		{
			return true;
		}
		_logger.LogError("{Component} found connector entry '{Key}' keyed by a number, which means 'connectors' is still an ARRAY - this " +
		                 "connector.config predates the id-keyed shape (#1283). Ignoring it rather than loading an instance identified " +
		                 "'{Key}'. Delete the stale file so the shipped template re-materializes, or hand-migrate it.", Component, section.Key, section.Key);
		return false;
	}

	/// <summary>Builds one <see cref="AtlasConfig"/> from its id-keyed record.</summary>
	private static AtlasConfig BuildAtlas(IConfigurationSection section, ILogger logger, string atlasesFile = null)
	{
		// A missing section reads as empty, so each GetValue below returns its default (null,
		// false, or the given 5) instead of throwing.
		var config = section.GetSection("config");
		// The section key is the id; name/alias/description are fields of the record, connection settings live under its `config` section.
		var atlas = new AtlasConfig
		{
			Id = section.Key,
			Name = section.GetValue<string>("name") is { Length: > 0 } n ? n : section.Key,
			Alias = section.GetValue<string>("alias"),
			Description = section.GetValue<string>("description"),
			Host = config.GetValue<string>("host"),
			Port = config.GetValue<int?>("port"),
			UseTls = config.GetValue<bool?>("useTls"),
			ReconnectDelaySeconds = config.GetValue<int>("reconnectDelaySeconds", 5),
			Auth = BuildAtlasAuth(config.GetSection("auth"), section.Key, logger, atlasesFile)
		};
		return atlas;
	}

	/// <summary>The stored Atlas credential.</summary>
	private static ConnectionAuthSettings BuildAtlasAuth(IConfigurationSection auth, string id, ILogger logger, string atlasesFile)
	{
		// The fallback reader for the raw mode text is supplied only when the atlas file path is
		// known.
		var idp = auth.GetSection("idP");
		return new ConnectionAuthSettings
		{
			Mode = StoredConnectionAuthMode.Read(ConfigurationText.Of(auth, "mode"), AtlasesConfigFile, $"atlases:{id}:config:auth", logger,
				atlasesFile == null ? null : () => ConfigurationFileText.ValueAt(atlasesFile, auth.Path + ":mode")),
			ClientId = auth.GetValue<string>("clientId"),
			ClientSecret = auth.GetValue<string>("clientSecret"),
			IdP = new ConnectionIdPSettings
			{
				Host = idp.GetValue<string>("host"),
				Port = idp.GetValue<int?>("port"),
				UseTls = idp.GetValue<bool?>("useTls")
			}
		};
	}

	/// <summary>Builds one <see cref="ConnectorInstanceConfig"/> from its id-keyed record.</summary>
	private static ConnectorInstanceConfig BuildInstance(IConfigurationSection section)
	{
		// A missing or empty name falls back to the id, a missing enabled reads false, and a
		// missing atlasIds section binds to null.
		var instance = new ConnectorInstanceConfig
		{
			Id = section.Key,
			Alias = section.GetValue<string>("alias"),
			Name = section.GetValue<string>("name") is { Length: > 0 } n ? n : section.Key,
			Description = section.GetValue<string>("description"),
			Type = section.GetValue<string>("type"),
			Enabled = section.GetValue<bool>("enabled"),
			AtlasIds = section.GetSection("atlasIds").Get<List<string>>()
		};
		// The raw per-connector Settings payload, preserved whole under the `config` field.
		instance.Settings = section.GetSection("config");
		return instance;
	}

	/// <summary>
	/// The record object keyed to <paramref name="id">the surrogate id</paramref>, or null when there is none.
	/// </summary>
	private static JsonObject FindEntryById(JsonObject root, string id)
	{
		var connectors = root["connectors"] as JsonObject;
		return connectors is not null && connectors.TryGetPropertyValue(id, out var entry) ? entry as JsonObject : null;
	}

	/// <summary>
	/// Whether the document still names its record collection <c>Connectors</c> (or another casing) rather than <c>connectors</c>.
	/// </summary>
	private static bool HoldsLegacyRecordCollection(JsonObject root) =>
		root.Any(entry =>
			entry.Key.Equals("Connectors", StringComparison.OrdinalIgnoreCase) &&
			!entry.Key.Equals("connectors", StringComparison.Ordinal));

	/// <summary>Refuses an empty atlas name; null when the name is acceptable.</summary>
	public string ValidateAtlasName(string name, string excludeCurrentId = null) =>
		string.IsNullOrWhiteSpace(name) ? "Atlas name must not be empty." : null;

	/// <summary>The host-wide alias uniqueness rule applied to the atlas set.</summary>
	public string ValidateAtlasAlias(string alias, string excludeCurrentId = null) =>
		ConnectorAlias.ValidateAssignable(
			alias,
			Atlases.Select(a => new AliasHolder(a.Id, a.Alias, a.Name)).ToList(),
			excludeCurrentId, "atlas");

	public async Task<AtlasConfig> AddAtlasAsync(string name, string alias = null, CancellationToken ct = default)
	{
		// A blank name becomes "Atlas". The record is identified by its surrogate id, so two
		// atlases may share a name.
		var safeName = string.IsNullOrWhiteSpace(name) ? "Atlas" : name.Trim();
		var atlas = await ChangeAtlasesAsync(atlases =>
		{
			// The atlas gets a surrogate id, stable under rename and alias change.
			var a = new AtlasConfig
			{
				Id = SurrogateId.MintUnique("atl_", atlases.Select(existing => existing.Id).ToHashSet(StringComparer.Ordinal)),
				Name = safeName,
				Alias = string.IsNullOrWhiteSpace(alias) ? ConnectorAlias.Derive(safeName, AtlasAliasesInUse()) : alias.Trim(),
				Auth = new ConnectionAuthSettings { Mode = ConnectionAuthMode.Host }
			};
			atlases.Add(a);
			_logger.LogInformation("{Component} added atlas '{Id}' (name '{Name}', alias '{Alias}')", Component, a.Id, a.Name, a.Alias ?? "(none)");
			return a;
		}, _ => true, ct);
		// This is raised after ChangeAtlasesAsync has released the save lock, so a handler may
		// call back into this service.
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return atlas;
	}

	/// <summary>
	/// Renames and edits an Atlas by its surrogate id. Returns false when the id is unknown.
	/// </summary>
	public async Task<bool> UpdateAtlasAsync(string id, string name, string alias, string description,
		string host, int? port, bool? useTls, int reconnectDelaySeconds, AtlasAuthEdit auth = null, CancellationToken ct = default)
	{
		var updated = await ChangeAtlasesAsync(atlases =>
		{
			var atlas = atlases.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.Ordinal));
			if (atlas is null)
			{
				return false;
			}
			atlas.Name = name;
			// A blank alias keeps the current one, so an update can replace an alias but not clear
			// it.
			if (!string.IsNullOrWhiteSpace(alias))
			{
				atlas.Alias = alias.Trim();
			}
			// A blank description is stored as null, which the save then omits from the file.
			atlas.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
			atlas.Host = host;
			atlas.Port = port;
			atlas.UseTls = useTls;
			atlas.ReconnectDelaySeconds = reconnectDelaySeconds;
			ApplyAtlasAuth(atlas, auth);
			_logger.LogInformation("{Component} updated atlas '{Id}' (name '{Name}')", Component, id, name);
			return true;
		}, updated => updated, ct);
		if (!updated)
		{
			return false;
		}
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>
	/// Refuses an edit that would move an Atlas's identity provider off the address its stored credential was granted from.
	/// Null when the write may proceed, or when no refusal applies: unknown id, no auth block, or nothing that differs.
	/// </summary>
	public string AtlasAuthRefusal(string id, AtlasAuthEdit auth)
	{
		if (auth is null)
		{
			return null;
		}
		var stored = Atlases.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.Ordinal))?.Auth;
		if (stored is null)
		{
			return null;
		}
		// When the edit carries no mode, the stored mode is used, so the check runs against the
		// mode that will be in force after the write.
		return auth.ClientSecret.RefuseForMovedIdentityProvider(auth.Mode ?? stored.Mode, stored.ClientSecret,
			new IdentityProviderAddress(stored.IdP?.Host, stored.IdP?.Port, stored.IdP?.UseTls),
			new IdentityProviderAddress(auth.IdPHost, auth.IdPPort, auth.IdPUseTls));
	}

	/// <summary>Sets the Atlas connection-auth block from an edit; null <c>auth</c> leaves it untouched.</summary>
	private static void ApplyAtlasAuth(AtlasConfig atlas, AtlasAuthEdit auth)
	{
		if (auth is null)
		{
			return;
		}
		// An atlas loaded without an auth block gets one on its first auth edit.
		atlas.Auth ??= new ConnectionAuthSettings();
		if (auth.Mode is { } mode)
		{
			atlas.Auth.Mode = mode;
		}
		// Blank values are stored as null. Client id, identity-provider host, port and TLS are
		// always overwritten from the edit, so an edit must carry their current values to keep
		// them.
		atlas.Auth.ClientId = string.IsNullOrWhiteSpace(auth.ClientId) ? null : auth.ClientId.Trim();
		// The secret update decides whether the stored secret is kept or replaced.
		atlas.Auth.ClientSecret = auth.ClientSecret.Apply(atlas.Auth.ClientSecret);
		atlas.Auth.IdP ??= new ConnectionIdPSettings();
		atlas.Auth.IdP.Host = string.IsNullOrWhiteSpace(auth.IdPHost) ? null : auth.IdPHost.Trim();
		atlas.Auth.IdP.Port = auth.IdPPort;
		atlas.Auth.IdP.UseTls = auth.IdPUseTls;
	}

	public async Task<bool> RemoveAtlasAsync(string id, CancellationToken ct = default)
	{
		var removed = await ChangeAtlasesAsync(atlases =>
		{
			// RemoveAll returns the count removed. Zero means the id was unknown, and nothing is
			// written or raised.
			if (atlases.RemoveAll(a => string.Equals(a.Id, id, StringComparison.Ordinal)) == 0)
			{
				return false;
			}
			_logger.LogInformation("{Component} removed atlas '{Id}'", Component, id);
			return true;
		}, gone => gone, ct);
		if (!removed)
		{
			return false;
		}
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>Current atlas aliases in use - <see cref="ConnectorAlias.Derive"/>'s taken set.</summary>
	private List<string> AtlasAliasesInUse() => Atlases.Where(a => !string.IsNullOrWhiteSpace(a.Alias)).Select(a => a.Alias).ToList();

	/// <summary>
	/// Persists Atlases to atlas.config: a version stamp and an `atlases` record collection keyed by each Atlas's surrogate id, each
	/// value holding `name`, `alias`, an optional `description` and a `config` block with the connection and identity settings.
	/// </summary>
	/// <remarks>
	/// Called from <see cref="ChangeAtlasesAsync{T}"/>, which already holds the save lock and sets _selfSaving.
	/// A file that still names its collection `Atlases` is refused rather than overwritten.
	/// </remarks>
	private async Task SaveAtlasesConfigAsync(CancellationToken ct = default)
	{
		var atlasesFile = Path.Combine(_configPath, AtlasesConfigFile);
		try
		{
			var atlasesDict = new JsonObject();
			foreach (var atlas in Atlases)
			{
				var config = new JsonObject();
				// A blank host is omitted, and port and useTls are written only when set. Loading
				// the file back gives null for each omitted value.
				if (!string.IsNullOrWhiteSpace(atlas.Host))
				{
					config["host"] = atlas.Host;
				}
				if (atlas.Port is { } port)
				{
					config["port"] = port;
				}
				if (atlas.UseTls is { } tls)
				{
					config["useTls"] = tls;
				}
				// Always written, even at its default.
				config["reconnectDelaySeconds"] = atlas.ReconnectDelaySeconds;
				if (atlas.Auth is { } auth)
				{
					// Mode goes through ModeToWrite with its configuration path, so its written
					// text is decided there rather than by plain serialization.
					config["auth"] = new JsonObject
					{
						["mode"] = ConfigurationFileText.ModeToWrite(auth.Mode, atlasesFile,
							$"atlases:{atlas.Id}:config:auth:mode"),
						["clientId"] = auth.ClientId,
						["clientSecret"] = auth.ClientSecret
					};
					if (auth.IdP is { } idp)
					{
						((JsonObject)config["auth"])["idP"] = new JsonObject
						{
							["host"] = idp.Host, ["port"] = idp.Port, ["useTls"] = idp.UseTls
						};
					}
				}
				// The record object, keyed by its own surrogate id. `config` is written last.
				var atlasObj = new JsonObject { ["name"] = atlas.Name, ["alias"] = atlas.Alias };
				if (!string.IsNullOrWhiteSpace(atlas.Description))
				{
					atlasObj["description"] = atlas.Description;
				}
				// config is added after name, alias and description; JsonObject keeps insertion
				// order, so it is written last.
				atlasObj["config"] = config;
				atlasesDict[atlas.Id] = atlasObj;
			}

			JsonObject document = null;
			// The existing file is read only to refuse a legacy layout and to carry its version
			// forward. Its atlas records are replaced wholesale by atlasesDict.
			if (File.Exists(atlasesFile))
			{
				var atlasesText = await File.ReadAllTextAsync(atlasesFile, ct);
				document = JsonNode.Parse(atlasesText, null, ConfigurationJson.ReadOptions) as JsonObject;
			}
			// Returning here leaves the file and _atlasesWritten as they were, while Atlases
			// already holds the edit from ChangeAtlasesAsync.
			if (document is not null && HoldsLegacyAtlasCollection(document))
			{
				_logger.LogError("{Component} refused to save atlas config: it still names its collection \"{Legacy}\" rather than \"{Current}\", so its records are keyed by display name and carry a flat address (pre-#1359). Delete the stale file so the shipped template re-materializes, or hand-migrate it.",
					Component, "Atlases", "atlases");
				return;
			}
			// An unreadable base carries no version, so it lands on the floor.
			var version = document is null ? SemVer.Zero : VersionHeader.ReadDocumentVersion(document);
			var atlasesDocument = new JsonObject
			{
				["version"] = ReleaseVersion.StampFor(version).ToJson(),
				["atlases"] = atlasesDict
			};
			var atlasesBody = atlasesDocument.ToJsonString(ConfigurationJson.WriteOptions);
			ConfigFileWriter.WriteAtomic(atlasesFile, atlasesBody);
			// Ours on disk, so the reload this write provokes recognizes it.
			_atlasesWritten = atlasesBody;
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			// The failure is rethrown, so ChangeAtlasesAsync restores the previous table and callers
			// do not raise ConfigChanged.
			_logger.LogCritical("{Component} could not save atlases config: {Exception}", Component, ex.Message);
			throw;
		}
#pragma warning restore CA1031
	}

	/// <summary>
	/// Commits atlas edits under the save lock: the change runs on a copy of Atlases, and only when <paramref name="persist"/>
	/// accepts the result is the copy swapped in and written. _selfSaving keeps the write from re-triggering a merge.
	/// </summary>
	private async Task<T> ChangeAtlasesAsync<T>(Func<List<AtlasConfig>, T> change, Func<T, bool> persist, CancellationToken ct)
	{
		await _saveLock.WaitAsync(ct);
		try
		{
			// The flag is set only inside the lock, and is cleared in the finally below, so a
			// throwing change never leaves reloads muted.
			_selfSaving = true;
			// A throw in the change leaves Atlases as it found it - the swap comes after it.
			var working = new List<AtlasConfig>(Atlases);
			var result = change(working);
			if (persist(result))
			{
				// The swap must come before the save, because SaveAtlasesConfigAsync serializes
				// Atlases rather than the working list.
				var previous = Atlases;
				Atlases = working;
				try
				{
					await SaveAtlasesConfigAsync(ct);
				}
				catch
				{
					Atlases = previous;
					throw;
				}
			}
			return result;
		}
		finally
		{
			_selfSaving = false;
			_saveLock.Release();
		}
	}

	/// <summary>
	/// Whether atlas.config on disk is the body this service last wrote - the reload's guard against applying this
	/// service's own write as if another writer had changed the file.
	/// </summary>
	private bool AtlasesFileIsOurLastWrite()
	{
		if (_atlasesWritten is null)
		{
			return false;
		}
		try
		{
			return File.ReadAllText(Path.Combine(_configPath, AtlasesConfigFile)) == _atlasesWritten;
		}
		// File locked or unreadable: keep the atlases already in memory.
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			_logger.LogWarning("{Component} could not read atlas config to compare it with the last write, kept the atlases in memory: {Exception}", Component, ex.Message);
			// Answering true here means "treat the file as ours", so the reload keeps memory
			// instead of building an empty or partial table from a file it could not read.
			return true;
		}
	}

	/// <summary>
	/// Whether this atlas config still names its collection `Atlases` (or another casing) rather than `atlases`.
	/// </summary>
	private static bool HoldsLegacyAtlasCollection(JsonObject root) =>
		root.Any(entry =>
			entry.Key.Equals("Atlases", StringComparison.OrdinalIgnoreCase) &&
			!entry.Key.Equals("atlases", StringComparison.Ordinal));

	/// <summary>Links a connector to the given Atlases (replacing its list), by surrogate id or bare alias.</summary>
	public async Task<bool> SetConnectorAtlasesAsync(string id, List<string> atlases, CancellationToken ct = default)
	{
		var connector = FindById(id);
		if (connector is null)
		{
			return false;
		}

		// Store the surrogate id; an unknown token is kept as given.
		connector.AtlasIds = atlases.Select(ResolveAtlasId).ToList();
		_logger.LogInformation("{Component} set atlas links for '{Id}'", Component, id);
		await SaveConnectorsConfigAsync(ct);
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>
	/// Adds a new, disabled connector instance. Its record is written to connector.config under
	/// <c>connectors.&lt;surrogateId&gt;</c>; the instance id is minted here.
	/// </summary>
	public async Task<AddConnectorResult> AddConnectorAsync(
		string defaultType = null, string name = null, string alias = null, string description = null,
		string settingsJson = null, List<string> atlases = null, CancellationToken ct = default,
		IReadOnlyList<string[]> authModePaths = null)
	{
		if (string.IsNullOrWhiteSpace(defaultType))
		{
			return AddConnectorResult.NoType();
		}
		var displayName = string.IsNullOrWhiteSpace(name) ? "New connector" : name.Trim();
		// Atlas links are stored by surrogate id.
		var atlasIds = atlases is { Count: > 0 } ? atlases.Select(ResolveAtlasId).ToList() : null;
		JsonObject settingsNode = null;
		if (settingsJson is not null)
		{
			JsonNode root;
			try
			{
				root = JsonNode.Parse(settingsJson, null, ConfigurationJson.ReadOptions);
			}
			catch (JsonException ex)
			{
				return AddConnectorResult.Refused("Settings payload is not valid JSON: " + ex.Message);
			}
			// Examples: {"Settings":{"a":1}} and {"settings":{"a":1}} both yield {"a":1}, and
			// {"a":1} is taken as the payload itself. A payload that is not an object, such as an
			// array, yields null and is refused.
			settingsNode = (root?["Settings"] ?? root?["settings"] ?? root) as JsonObject;
			if (settingsNode is null)
			{
				return AddConnectorResult.Refused("Settings payload must be a JSON object.");
			}
			if (authModePaths is { Count: > 0 })
			{
				if (ConnectionAuthModeFields.RefuseSettingsForRequest(root, authModePaths) is { } refusal)
				{
					return AddConnectorResult.Invalid(refusal);
				}
			}
		}
		// A freshly created connector gets its auth-mode defaults.
		if (authModePaths is { Count: > 0 })
		{
			// Defaults are applied even when no settings payload arrived, so such a connector is
			// still written with a config block holding them.
			settingsNode ??= new JsonObject();
			ConnectionAuthModeFields.DefaultForCreate(settingsNode, authModePaths);
		}
		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		// The folder is created before the lock, so the first write on a fresh install has a
		// directory to land in.
		Directory.CreateDirectory(_configPath);
		ConnectorInstanceConfig connector;
		await _saveLock.WaitAsync(ct);
		try
		{
			_selfSaving = true;
			// One object keyed by each record's surrogate id, whose value holds that record's fields.
			JsonObject connectorsConfig;
			if (File.Exists(connectorsFile))
			{
				var connectorsText = await File.ReadAllTextAsync(connectorsFile, ct);
				// Text that is not valid JSON throws and is reported by the catch. Valid JSON that
				// is not an object is replaced by a fresh document.
				connectorsConfig = JsonNode.Parse(connectorsText, null, ConfigurationJson.ReadOptions) as JsonObject ?? NewDocument();
			}
			else
			{
				connectorsConfig = NewDocument();
			}

			var entries = GetOrCreateConnectors(connectorsConfig);
			if (entries is null)
			{
				_logger.LogError("{Component} refused to create a connector: {Reason}", Component, ArrayShapedRefusal);
				return AddConnectorResult.Refused(ArrayShapedRefusal);
			}

			// The host-wide uniqueness rule, checked over the whole collection.
			if (!string.IsNullOrWhiteSpace(alias))
			{
				var refusal = ConnectorAlias.ValidateAssignable(alias.Trim(), AliasHolders(entries), null, "connector");
				if (refusal is not null)
				{
					_logger.LogWarning("{Component} refused to create a connector: {Reason}", Component, refusal);
					return AddConnectorResult.Refused(refusal);
				}
			}

			// Minted here, so the caller can navigate to the row the save just wrote.
			var schemaTypes = ConnectorConfigSchemas.TypesPresent(connectorsConfig);
			// Uniqueness is checked against the keys in the file, not against Connectors.
			var instanceId = ConnectorInstanceId.MintUnique(entries.Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal));
			var resolvedAlias = string.IsNullOrWhiteSpace(alias) ? ConnectorAlias.Derive(displayName, AliasesInUse(entries)) : alias.Trim();

			var entry = new JsonObject
			{
				["alias"] = resolvedAlias,
				["name"] = displayName,
				["type"] = defaultType,
				["enabled"] = false
			};
			if (!string.IsNullOrWhiteSpace(description))
			{
				entry["description"] = description.Trim();
			}
			if (settingsNode is not null)
			{
				entry["config"] = settingsNode.DeepClone();
			}
			if (atlasIds is not null)
			{
				entry["atlasIds"] = new JsonArray([.. atlasIds.Select(a => JsonValue.Create(a))]);
			}
			entries[instanceId] = entry;
			// The save that creates the record stamps it.
			ConnectorConfigSchemas.Restamp(connectorsConfig, schemaTypes, _currentSchemaVersion);

			// The file is written before the in-memory add, so a failed write never shows a
			// connector that is not stored.
			ConfigFileWriter.WriteAtomic(connectorsFile, connectorsConfig.ToJsonString(ConfigurationJson.WriteOptions));

			// Add directly to Connectors (no reload) so the connector appears immediately.
			connector = new ConnectorInstanceConfig
			{
				Id = instanceId,
				Alias = resolvedAlias,
				Name = displayName,
				Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
				Type = defaultType,
				Enabled = false,
				AtlasIds = atlasIds
			};
			Connectors.Add(connector);
			_logger.LogInformation("{Component} added connector '{Id}' (alias '{Alias}', name '{Name}', type '{Type}')",
				Component, instanceId, resolvedAlias, displayName, defaultType);
		}
		catch (Exception ex)
		{
#pragma warning disable CA1031
			_logger.LogCritical("{Component} could not add a connector: {Exception}", Component, ex.Message);
#pragma warning restore CA1031
			// Every failure, including an unreadable file, returns Refused with the exception
			// message. The event after the finally is skipped.
			return AddConnectorResult.Refused(ex.Message);
		}
		finally
		{
			_selfSaving = false;
			_saveLock.Release();
		}
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return AddConnectorResult.Ok(connector);
	}

	/// <summary>Sets an instance's display name (the record's `name` field) in connector.config.</summary>
	public async Task<bool> SetConnectorNameAsync(string id, string name, CancellationToken ct = default)
	{

		if (string.IsNullOrWhiteSpace(name))
		{
			return false;
		}

		var config = FindById(id);
		if (config is null)
		{
			return false;
		}

		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		if (!File.Exists(connectorsFile))
		{
			return false;
		}

		var trimmed = name.Trim();

		var saved = false;
		await _saveLock.WaitAsync(ct);
		try
		{
			// The save lock serializes this against other saves; _selfSaving keeps the reload this write provokes from re-merging it.
			_selfSaving = true;
			// Read the file as it stands and edit only this instance's `name` field.
			var json = await File.ReadAllTextAsync(connectorsFile, ct);
			var doc = JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
			// FindEntryById looks under doc["connectors"]. When no entry is found, saved stays
			// false and nothing is written or raised.
			var connectors = doc;
			// Keyed by surrogate id: patch just that record's name in place.
			var entry = FindEntryById(connectors, id);
			if (entry is not null)
			{
				entry["name"] = trimmed;
				// The in-memory name is updated only once the record exists on disk, just before
				// the write.
				config.Name = trimmed;
				ConfigFileWriter.WriteAtomic(connectorsFile, connectors.ToJsonString(ConfigurationJson.WriteOptions));
				_logger.LogInformation("{Component} renamed connector '{Id}' to '{Name}'", Component, id, trimmed);
				saved = true;
			}
		}
		catch (Exception ex)
		{
#pragma warning disable CA1031
			_logger.LogError(ex, "{Component} could not rename connector '{Id}': {Exception}", Component, id, ex.Message);
#pragma warning restore CA1031
			return false;
		}
		finally
		{
			_selfSaving = false;
			_saveLock.Release();
		}
		if (saved)
		{
			ConfigChanged?.Invoke(this, EventArgs.Empty);
		}
		return saved;
	}

	/// <summary>
	/// Sets an instance's `alias` (host-wide unique) in connector.config, verified over the whole collection with this instance
	/// excluded, refusing rather than minting over another holder. The result carries the previous alias.
	/// </summary>
	public async Task<AliasChangeResult> SetConnectorAliasAsync(string id, string alias, CancellationToken ct = default)
	{
		var config = FindById(id);
		if (config is null)
		{
			return AliasChangeResult.NotFound();
		}

		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		if (!File.Exists(connectorsFile))
		{
			return AliasChangeResult.NotFound();
		}

		var trimmed = alias?.Trim();
		AliasChangeResult result;
		await _saveLock.WaitAsync(ct);
		try
		{
			_selfSaving = true;
			var json = await File.ReadAllTextAsync(connectorsFile, ct);
			var doc = JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
			var connectors = GetOrCreateConnectors(doc);
			// A collection in a shape this release does not write is refused before anything else.
			if (connectors is null)
			{
				_logger.LogError("{Component} refused to change an alias: {Reason}", Component, ArrayShapedRefusal);
				return AliasChangeResult.Refused(ArrayShapedRefusal);
			}
			// Passing this record's id excludes it, so keeping or re-casing its own alias is not a
			// conflict with itself.
			var refusal = ConnectorAlias.ValidateAssignable(trimmed, AliasHolders(connectors), id, "connector");
			if (refusal is not null)
			{
				_logger.LogWarning("{Component} refused to change connector '{Id}' alias: {Reason}", Component, id, refusal);
				return AliasChangeResult.Refused(refusal);
			}
			var entry = FindEntryById(doc, id);
			if (entry is null)
			{
				return AliasChangeResult.NotFound();
			}
			// Same value: no write, no change event.
			var previous = entry["alias"]?.GetValue<string>();
			// The comparison is ordinal, so a change of case alone counts as a change and is
			// written.
			if (string.Equals(previous, trimmed, StringComparison.Ordinal))
			{
				return AliasChangeResult.Unchanged(previous);
			}
			entry["alias"] = trimmed;
			config.Alias = trimmed;
			ConfigFileWriter.WriteAtomic(connectorsFile, doc.ToJsonString(ConfigurationJson.WriteOptions));
			// Bindings that name the old alias no longer resolve, so this is logged loudly.
			_logger.LogWarning("{Component} changed connector '{Id}' alias from '{PreviousAlias}' to '{Alias}'. Every Atlas binding path whose first segment is the OLD alias NO LONGER RESOLVES - including paths already committed to an ontology file. Paths whose first segment is the surrogate id are UNAFFECTED, because Atlas resolves either form (#1282). The alias is advertised at construction, so this instance is being recreated rather than edited in place.", Component, id, previous ?? "(none)", trimmed);
			result = AliasChangeResult.Applied(previous);
		}
		catch (Exception ex)
		{
#pragma warning disable CA1031
			_logger.LogError(ex, "{Component} could not change connector '{Id}' alias: {Exception}", Component, id, ex.Message);
#pragma warning restore CA1031
			return AliasChangeResult.Refused(ex.Message);
		}
		finally
		{
			_selfSaving = false;
			_saveLock.Release();
		}
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return result;
	}

	/// <summary>
	/// Writes an instance's name, alias, description and (optionally) its settings payload in one save. The alias is checked
	/// host-wide with this instance excluded; stored secrets and auth-mode fields the client did not replace are carried over.
	/// </summary>
	public async Task<UpdateRecordResult> UpdateConnectorRecordAsync(string id, string name, string alias, string description,
		string settingsJson = null, CancellationToken ct = default, IReadOnlySet<string> secretKeys = null, IReadOnlyList<string[]> authModePaths = null)
	{
		// The id must be known both in memory and in the file; either miss reports NotFound.
		if (FindById(id) is null)
		{
			return new UpdateRecordResult(UpdateRecordOutcome.NotFound);
		}
		if (string.IsNullOrWhiteSpace(name))
		{
			return new UpdateRecordResult(UpdateRecordOutcome.NameRequired);
		}
		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		if (!File.Exists(connectorsFile))
		{
			return new UpdateRecordResult(UpdateRecordOutcome.NotFound);
		}

		var trimmedName = name.Trim();
		var trimmedAlias = alias?.Trim();
		var trimmedDescription = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
		JsonObject settingsNode = null;
		if (settingsJson is not null)
		{
			JsonNode root;
			try
			{
				root = JsonNode.Parse(settingsJson, null, ConfigurationJson.ReadOptions);
				settingsNode = (root?["Settings"] ?? root?["settings"] ?? root) as JsonObject;
			}
			catch (JsonException ex)
			{
				_logger.LogWarning("{Component} refused settings for connector '{Id}': {Exception}", Component, id, ex.Message);
				return new UpdateRecordResult(UpdateRecordOutcome.BadSettings, ex.Message);
			}
			if (settingsNode is null)
			{
				return new UpdateRecordResult(UpdateRecordOutcome.BadSettings, "The settings payload was not a JSON object.");
			}
			// Any non-null list is checked here, even an empty one, unlike AddConnectorAsync,
			// which requires at least one path.
			if (authModePaths is not null)
			{
				if (ConnectionAuthModeFields.RefuseSettingsForRequest(root, authModePaths) is { } modeRefusal)
				{
					return new UpdateRecordResult(UpdateRecordOutcome.BadSettings, modeRefusal.Message, ModeRefusal: modeRefusal);
				}
			}
		}

		UpdateRecordResult result;
		await _saveLock.WaitAsync(ct);
		try
		{
			_selfSaving = true;
			var json = await File.ReadAllTextAsync(connectorsFile, ct);
			var doc = JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
			var connectors = GetOrCreateConnectors(doc);
			if (connectors is null)
			{
				_logger.LogError("{Component} refused to write a record: {Reason}", Component, ArrayShapedRefusal);
				// A shape refusal, like the exceptions in the catch below, is reported under
				// AliasRefused with the message in Error.
				return new UpdateRecordResult(UpdateRecordOutcome.AliasRefused, ArrayShapedRefusal);
			}
			var refusal = ConnectorAlias.ValidateAssignable(trimmedAlias, AliasHolders(connectors), id, "connector");
			if (refusal is not null)
			{
				_logger.LogWarning("{Component} refused connector '{Id}' alias: {Reason}", Component, id, refusal);
				return new UpdateRecordResult(UpdateRecordOutcome.AliasRefused, refusal);
			}
			var entry = FindEntryById(doc, id);
			if (entry is null)
			{
				return new UpdateRecordResult(UpdateRecordOutcome.NotFound);
			}
			var previous = entry["alias"]?.GetValue<string>();
			// Both comparisons are made before the entry is overwritten, since afterwards the old
			// values are gone.
			var aliasChanged = !string.Equals(previous, trimmedAlias, StringComparison.Ordinal);
			var nameChanged = !string.Equals(entry["name"]?.GetValue<string>(), trimmedName, StringComparison.Ordinal);
			entry["alias"] = trimmedAlias;
			entry["name"] = trimmedName;
			// A blank description removes the key rather than storing an empty string.
			if (trimmedDescription is null)
			{
				entry.Remove("description");
			}
			else
			{
				entry["description"] = trimmedDescription;
			}
			if (settingsNode is not null)
			{
				// Stored secrets and modes are merged into the incoming node before it replaces
				// config, so values the client left redacted survive.
				if (secretKeys is not null)
				{
					SecretFields.CarryStored(settingsNode, entry["config"] as JsonObject, secretKeys);
				}
				if (authModePaths is not null)
				{
					ConnectionAuthModeFields.CarryStored(settingsNode, entry["config"] as JsonObject, authModePaths);
				}
				entry["config"] = settingsNode.DeepClone();
			}
			ConfigFileWriter.WriteAtomic(connectorsFile, doc.ToJsonString(ConfigurationJson.WriteOptions));
			var connector = FindById(id);
			connector.Alias = trimmedAlias;
			connector.Name = trimmedName;
			connector.Description = trimmedDescription;
			if (nameChanged)
			{
				_logger.LogInformation("{Component} renamed connector '{Id}' to '{Name}'", Component, id, trimmedName);
			}
			if (aliasChanged)
			{
				_logger.LogWarning("{Component} changed connector '{Id}' alias from '{PreviousAlias}' to '{Alias}'. Every Atlas binding path whose first segment is the OLD alias NO LONGER RESOLVES - including paths already committed to an ontology file. Paths whose first segment is the surrogate id are UNAFFECTED, because Atlas resolves either form (#1282). The alias is advertised at construction, so this instance is being recreated rather than edited in place.", Component, id, previous ?? "(none)", trimmedAlias);
			}
			result = new UpdateRecordResult(UpdateRecordOutcome.Ok, null, previous, aliasChanged);
		}
		catch (Exception ex)
		{
#pragma warning disable CA1031
			_logger.LogError(ex, "{Component} could not write connector '{Id}': {Exception}", Component, id, ex.Message);
#pragma warning restore CA1031
			return new UpdateRecordResult(UpdateRecordOutcome.AliasRefused, ex.Message);
		}
		finally
		{
			_selfSaving = false;
			_saveLock.Release();
		}
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return result;
	}

	private const string ArrayShapedRefusal =
		"connector.config does not hold its record collection in the shape this release writes - it is either still an array (pre-#1283) or still named \"Connectors\" rather than \"connectors\" (pre-#1359). Refusing to write, which would orphan every configured instance under a key nothing reads. Delete the stale file so the shipped template re-materializes, or hand-migrate it.";

	/// <summary>
	/// The version a fresh connectors document is stamped at, answered from the shipped template.
	/// </summary>
	private static SemVer ConnectorsDocumentVersion => ConnectorConfigTemplates.ShippedDocumentVersion("Config/connector.config");

	/// <summary>
	/// The alias holders of a connectors collection - the surrogate id, the record's `alias` and its display `name`.
	/// </summary>
	private static List<AliasHolder> AliasHolders(JsonObject connectors) =>
		connectors.Select(kv => new AliasHolder(
			kv.Key,
			(kv.Value as JsonObject)?["alias"]?.GetValue<string>(),
			(kv.Value as JsonObject)?["name"]?.GetValue<string>())).ToList();

	/// <summary>Groups of loaded connectors that share an alias.</summary>
	internal IReadOnlyList<AliasDuplicateGroup> DuplicateAliases() =>
		ConnectorAlias.Duplicates(Connectors.Select(c => new AliasHolder(c.Id, c.Alias, c.Name)).ToList());

	/// <summary>The aliases currently held in <paramref name="connectors"/> - <see cref="ConnectorAlias.Derive"/>'s taken set when minting a new one.</summary>
	private List<string> AliasesInUse(JsonObject connectors) =>
		[.. connectors.Select(kv => (kv.Value as JsonObject)?["alias"]?.GetValue<string>()).Where(a => !string.IsNullOrWhiteSpace(a))];

	/// <summary>A fresh connectors document: the shipped version stamp, an empty schemas block and an empty collection.</summary>
	private static JsonObject NewDocument() => new JsonObject
	{
		["version"] = ConnectorsDocumentVersion.ToJson(),
		["schemas"] = new JsonObject(),
		["connectors"] = new JsonObject()
	};

	/// <summary>The document's <c>connectors</c> object, or null when the document holds no usable object.</summary>
	/// <remarks>
	/// A missing collection is created. A collection still named <c>Connectors</c>, or one that is an array, is refused rather than
	/// transformed in place, so a write never orphans the configured instances under a key nothing reads.
	/// </remarks>
	/// <param name="root">The <c>connector.config</c> document to edit in place.</param>
	private static JsonObject GetOrCreateConnectors(JsonObject root)
	{
		// The legacy check runs first, so a document holding both "Connectors" and "connectors" is
		// also refused, not edited.
		if (HoldsLegacyRecordCollection(root))
		{
			return null;
		}

		if (root["connectors"] is JsonObject keyedByName)
		{
			return keyedByName;
		}
		// An array is the retired shape and must be refused, not edited.
		if (root["connectors"] is JsonArray)
		{
			return null;
		}

		// A document with no collection gets an empty one attached in place, so the caller's later
		// write includes it.
		var created = new JsonObject();
		root["connectors"] = created;
		return created;
	}

	public async Task<bool> RemoveConnectorAsync(string id, CancellationToken ct = default)
	{
		if (FindById(id) is null)
		{
			return false;
		}

		// Memory is changed first, because SaveConnectorsConfigAsync writes the file from
		// Connectors. The record, including its stored config, leaves the file with that save.
		Connectors.RemoveAll(c => c.Id == id);
		_logger.LogInformation("{Component} removed connector '{Id}'", Component, id);
		await SaveConnectorsConfigAsync(ct);
		ConfigChanged?.Invoke(this, EventArgs.Empty);
		return true;
	}

	public async Task<bool> SetConnectorEnabledAsync(string id, bool enabled, CancellationToken ct = default)
	{
		var config = FindById(id);
		if (config is null)
		{
			return false;
		}

		config.Enabled = enabled;

		// A targeted rewrite of just this instance's enabled flag.
		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		if (!File.Exists(connectorsFile))
		{
			return false;
		}
		var saved = false;
		await _saveLock.WaitAsync(ct);
		// Same rule as SetConnectorNameAsync: read the file as it stands now and edit only this instance's `enabled` flag.
		try
		{
			_selfSaving = true;
			var json = await File.ReadAllTextAsync(connectorsFile, ct);
			var doc = JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
			var connectors = doc;
			// Keyed by surrogate id: flip just that record's flag in place.
			var entry = FindEntryById(connectors, id);
			if (entry is not null)
			{
				// Only the enabled key is touched; every other field and the config payload are
				// written back exactly as read.
				entry["enabled"] = enabled;
				ConfigFileWriter.WriteAtomic(connectorsFile, connectors.ToJsonString(ConfigurationJson.WriteOptions));
				_logger.LogInformation("{Component} set connector '{Id}' enabled={Enabled}", Component, id, enabled);
				saved = true;
			}
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			_logger.LogError(ex, "{Component} could not set enabled for '{Id}': {Exception}", Component, id, ex.Message);
		}
#pragma warning restore CA1031
		finally
		{
			_selfSaving = false;
			_saveLock.Release();
		}
		if (saved)
		{
			ConfigChanged?.Invoke(this, EventArgs.Empty);
		}
		return saved;
	}

	/// <summary>
	/// Whether the incoming settings move an identity provider away from the address the stored credential belongs to.
	/// Null when no settings arrived, they cannot be read, or no stored record could be read.
	/// </summary>
	public async Task<MovedIdentityProviderRefusal> MovedIdentityProviderAsync(
		string instanceId, string settingsJson, IReadOnlyList<string[]> authModePaths, CancellationToken ct = default)
	{
		// A missing or empty list of auth-mode paths means there is nothing to compare, so no
		// refusal is produced.
		if (settingsJson is null || authModePaths is null || authModePaths.Count <= 0)
		{
			return null;
		}
		JsonObject incoming;
		try
		{
			var root = JsonNode.Parse(settingsJson, null, ConfigurationJson.ReadOptions);
			incoming = (root?["Settings"] ?? root?["settings"] ?? root) as JsonObject;
		}
		catch (JsonException)
		{
			return null;
		}
		if (incoming is null)
		{
			return null;
		}
		// The record's own stored block.
		var stored = await GetInstanceSettingsAsJsonAsync(instanceId, ct).ConfigureAwait(false);
		// No redaction keys are passed, so the comparison sees the stored secret values, not their
		// redacted form.
		var storedSettings = stored is null ? null : ((JsonNode.Parse(stored, null, ConfigurationJson.ReadOptions) as JsonObject)?["Settings"] as JsonObject);
		return SecretFields.RefuseForMovedIdentityProvider(incoming, storedSettings, authModePaths);
	}

	/// <summary>
	/// Returns an instance's persisted settings payload (the <c>config</c> object stored under <c>connectors.&lt;id&gt;</c> in
	/// connector.config) as a JSON string wrapped in a <c>Settings</c> envelope, or null when the instance has no stored record.
	/// <para>
	/// <paramref name="redactSecretKeys"/> names the key paths whose stored values are redacted before the payload leaves the host,
	/// so a stored password never lands in a browser-reachable response.
	/// </para>
	/// </summary>
	public async Task<string> GetInstanceSettingsAsJsonAsync(string instanceId, CancellationToken ct = default, IReadOnlySet<string> redactSecretKeys = null, IReadOnlyList<string[]> showAuthModes = null)
	{
		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		if (!File.Exists(connectorsFile))
		{
			return null;
		}

		try
		{
			var json = await File.ReadAllTextAsync(connectorsFile, ct);
			var doc = JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
			var connectors = doc;
			// Keyed by surrogate id: this instance's record, wherever the file's key order has put it.
			var entry = FindEntryById(connectors, instanceId);
			if (entry is null)
			{
				return null;
			}
			// A record without config still answers with an empty Settings object rather than
			// null. Null is kept to mean "no record".
			var storedConfig = entry["config"]?.DeepClone() as JsonObject ?? [];
			if (redactSecretKeys is not null)
			{
				// Redaction works on the clone, so the parsed file document is never altered.
				SecretFields.Redact(storedConfig, redactSecretKeys);
			}
			if (showAuthModes is not null)
			{
				ConnectionAuthModeFields.ShowStored(storedConfig, showAuthModes);
			}
			// Returned in the { "Settings": { ... } } envelope the plugin-settings routes serve.
			var response = new JsonObject { ["Settings"] = storedConfig };
			return response.ToJsonString(ConfigurationJson.WriteOptions);
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			_logger.LogWarning("{Component} could not read settings for instance '{Id}': {Exception}", Component, instanceId, ex.Message);
			return null;
		}
#pragma warning restore CA1031
	}

	/// <summary>
	/// Overwrites one instance's settings object under connector.config's <c>connectors</c> collection and rewrites the file atomically.
	/// <para>
	/// <paramref name="secretKeys"/> names the key paths whose incoming redaction sentinel is replaced by the instance's current stored
	/// value, so editing an unrelated setting never clobbers the saved password.
	/// </para>
	/// </summary>
	public async Task<bool> SaveInstanceSettingsAsync(string instanceId, string settingsJson, CancellationToken ct = default, IReadOnlySet<string> secretKeys = null, IReadOnlyList<string[]> authModePaths = null)
	{
		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		if (!File.Exists(connectorsFile))
		{
			return false;
		}

		try
		{
			// Settings is the inside of the record body - connectors.<id>.config.*
			var settings = JsonNode.Parse(settingsJson, null, ConfigurationJson.ReadOptions);
			// Like the other settings entry points, this accepts {"Settings":{...}},
			// {"settings":{...}} or a bare object. "Settings" is tried before "settings".
			var settingsNode = (settings?["Settings"] ?? settings?["settings"] ?? settings) as JsonObject;
			if (settingsNode is null)
			{
				return false;
			}

			var json = await File.ReadAllTextAsync(connectorsFile, ct);
			var doc = JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
			var connectors = doc;
			// Keyed by surrogate id: locate this record by its key, so a settings save can never clobber a neighbour's payload.
			var entry = FindEntryById(connectors, instanceId);
			if (entry is null)
			{
				return false;
			}
			// Put back every stored secret value the client did not intentionally replace.
			if (secretKeys is not null)
			{
				// The merge must run before the DeepClone below, which copies the merged node into
				// the record.
				SecretFields.CarryStored(settingsNode, entry["config"] as JsonObject, secretKeys);
			}
			if (authModePaths is not null)
			{
				ConnectionAuthModeFields.CarryStored(settingsNode, entry["config"] as JsonObject, authModePaths);
			}
			// Rebuild the record in a fixed key order: the host-owned fields first, `config` last.
			var rebuilt = new JsonObject();
			foreach (var key in HostOwnedFields)
			{
				var carried = entry[key]?.DeepClone();
				if (carried is not null)
				{
					rebuilt[key] = carried;
				}
			}
			rebuilt["config"] = settingsNode.DeepClone();
			// The entry was found under this object, so this pattern is here to bind connectorsObj
			// for the write.
			if (doc["connectors"] is not JsonObject connectorsObj)
			{
				return false;
			}
			connectorsObj[instanceId] = rebuilt;
			ConfigFileWriter.WriteAtomic(connectorsFile, doc.ToJsonString(ConfigurationJson.WriteOptions));
			return true;
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			_logger.LogCritical("{Component} could not save settings for instance '{Id}': {Exception}", Component, instanceId, ex.Message);
			return false;
		}
#pragma warning restore CA1031
	}

	/// <summary>
	/// Persists Connectors to connector.config under <c>connectors.&lt;surrogateId&gt;</c> - one record per instance, each holding its
	/// alias, name, type, enabled flag, optional description and atlas links, with the instance's stored <c>config</c> carried over.
	/// Written atomically. Called on add/remove and atlas-link changes.
	/// </summary>
	public async Task SaveConnectorsConfigAsync(CancellationToken ct = default)
	{
		var connectorsFile = Path.Combine(_configPath, ConnectorsConfigFile);
		// Config/ may not exist yet on a fresh install.
		Directory.CreateDirectory(_configPath);
		await _saveLock.WaitAsync(ct);
		try
		{
			_selfSaving = true;
			JsonObject existingDocument = null;
			if (File.Exists(connectorsFile))
			{
				existingDocument = JsonNode.Parse(await File.ReadAllTextAsync(connectorsFile, ct), null, ConfigurationJson.ReadOptions) as JsonObject;
			}
			// A missing file, or one whose JSON is not an object, starts from a fresh document at
			// the shipped version.
			var connectorsDocument = existingDocument ?? NewDocument();
			// The refusal leaves the file untouched while Connectors may already hold the caller's
			// edit.
			if (connectorsDocument["connectors"] is JsonArray || HoldsLegacyRecordCollection(connectorsDocument))
			{
				// A write the shape refuses: the collection is still an array or still carries the retired name.
				_logger.LogError("{Component} refused to save connectors config: {Reason}", Component, ArrayShapedRefusal);
				return;
			}
			var index = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
			if (connectorsDocument["connectors"] is JsonObject existingEntries)
			{
				foreach (var (key, value) in existingEntries)
				{
					if (value is JsonObject existingObj)
					{
						index[key] = existingObj;
					}
				}
			}

			// Types are gathered from the document as read, before the collection is replaced, and
			// are then handed to Restamp.
			var schemaTypes = ConnectorConfigSchemas.TypesPresent(connectorsDocument);
			// Every instance gets a non-empty `name` (falling back to its id).
			var jsonOptions = new JsonSerializerOptions(ConfigurationJson.WriteOptions)
			{
				DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
			};
			var connectorsConfigObj = new JsonObject();
			foreach (var c in Connectors)
			{
				index.TryGetValue(c.Id, out var existing);
				var node = new JsonObject
				{
					["alias"] = c.Alias ?? existing?["alias"]?.GetValue<string>(),
					["name"] = string.IsNullOrWhiteSpace(c.Name) ? c.Id : c.Name,
					["type"] = c.Type,
					["enabled"] = c.Enabled
				};
				// Optional blurb - stored only when set.
				if (!string.IsNullOrWhiteSpace(c.Description))
				{
					node["description"] = c.Description;
				}
				if (c.AtlasIds is { Count: > 0 })
				{
					node["atlasIds"] = JsonSerializer.SerializeToNode(c.AtlasIds, jsonOptions);
				}
				// The payload comes only from the file's existing record. An instance with no
				// record on disk is written without config.
				if (existing?["config"]?.DeepClone() is { } cfg)
				{
					node["config"] = cfg;
				}

				// The collection is rebuilt from Connectors alone. A record present in the file
				// but absent from memory is dropped, and this is how RemoveConnectorAsync removes
				// a record.
				connectorsConfigObj[c.Id] = node;
			}
			connectorsDocument["connectors"] = connectorsConfigObj;
			// A retired `stacks` block is dropped on save.
			connectorsDocument.Remove("stacks");
			ConnectorConfigSchemas.Restamp(connectorsDocument, schemaTypes, _currentSchemaVersion);
			ConfigFileWriter.WriteAtomic(connectorsFile, connectorsDocument.ToJsonString(ConfigurationJson.WriteOptions));
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			_logger.LogCritical("{Component} could not save connectors config: {Exception}", Component, ex.Message);
			throw;
		}
#pragma warning restore CA1031
		finally
		{
			_selfSaving = false;
			_saveLock.Release();
		}
	}

	/// <summary>The record fields carried ahead of `config` when a settings save rebuilds a record.</summary>
	private static readonly string[] HostOwnedFields = { "alias", "name", "description", "type", "enabled", "atlasIds" };

	public sealed record UpdateRecordResult(
		UpdateRecordOutcome Outcome,
		string Error = null,
		string PreviousAlias = null,
		bool AliasChanged = false,
		ConnectionAuthModeRefusal ModeRefusal = null);

	/// <summary>
	/// Outcomes other than Ok carry their reason in UpdateRecordResult.Error when one is available.
	/// </summary>
	public enum UpdateRecordOutcome
	{
		Ok = 0,
		NotFound = 1,
		NameRequired = 2,
		AliasRefused = 3,
		BadSettings = 4,
	}
}
