using System.Collections.Concurrent;
using System.Diagnostics;
using MessagePack;
using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Domain.Storage;

namespace Selravo.Core.Storage.Mpac;

/// <summary>
///     Simple file-based storage for entities.
/// </summary>
public abstract class EntityStorage<T, TEnt, TId>: IStorage<T, TId>
    where T: AggregateRoot<TId>
{
    #region Properties
    protected readonly MessagePackSerializerOptions _serializerOptions;
    protected readonly ILogger _logger;
    protected readonly string _path;
    protected readonly string _file;

    protected bool _initialized;
    protected readonly SemaphoreSlim _semaphore;
    /// <summary>
    /// Replaced wholesale on load, so callers must not keep a reference to it across InitAsync.
    /// </summary>
    protected ConcurrentDictionary<TId, TEnt> _entities;
    #endregion // Properties


    #region Constructors
    protected EntityStorage(MpacStorageOptions options)
    {
        _serializerOptions = MpacStorageSerializerOptions.GetSerializerOptions();
        _logger = options.Logger;
        _path = options.Path;
        _file = options.File;
        _semaphore = new (1, 1);
        _entities = new();
    }
    #endregion Constructors


    #region Methods
    /// <summary>
    ///     Initializes the storage
    /// </summary>
    public async Task InitAsync()
    {
        try
        {
            // Create the directory if it doesn't exist
            Directory.CreateDirectory(_path);

            // Load or create the storage file
            var file = Path.Combine(_path, _file);
            if (File.Exists(file))
            {
                // Open the log file for reading
                using (var fileStream = File.OpenRead(file))
                {
                    // Deserialize the log file
                    var entities = await MessagePackSerializer.DeserializeAsync<ConcurrentDictionary<TId, TEnt>>(fileStream, _serializerOptions);
                    // A file that deserializes to null is treated as an empty store rather than an
                    // error.
                    _entities = entities ?? [];
                }

                // Migrate the log file if necessary
                if (await MigrateAsync()) await SaveAsync();
            }
            else
            {
                // Writes an empty file so the next start takes the load path.
                await SaveAsync();
            }

            _initialized = true;
            _logger.LogInformation("{Component}: Initialized {Count} objects", _file, _entities.Count);
        }
        catch (Exception e)
        {
            // Only the stack trace is logged here; the original exception travels as the inner
            // exception of the one thrown below.
            _logger.LogCritical("{Component}: Failed to initialize. {Path}. {Inner}", _file, _path, e.StackTrace ?? "");
            throw new Exception($"{_file}: Failed to initialize. {_path}.", e);
        }
    }

    /// <summary>
    /// Migrates entities to the latest version
    /// </summary>
    protected virtual Task<bool> MigrateAsync()
    {
        // Default reports no changes; overrides return true to have the migrated entities saved.
        return Task.FromResult(false);
    }

    protected abstract TEnt ToEntity(T domain);
    protected abstract T ToDomain(TId id, TEnt entity);

    /// <summary>
    ///     Gets a value indicating whether the storage has been initialized.
    /// </summary>
    public bool Initialized => _initialized;
    
    /// <summary>
    /// Gets the storage filename
    /// </summary> 
    public string Filename => _file;

    /// <summary>
    /// Gets the number of entities
    /// </summary>
    public int Count => _entities.Count;

    
    /// <summary>
    /// Gets all entities
    /// </summary>
    public Task<List<T>> GetAllAsync()
    {
        // Converts each entry on every call, so callers get fresh domain objects.
        var entities = _entities.Select(e => ToDomain(e.Key, e.Value)).ToList();
        return Task.FromResult(entities);
    }

    /// <summary>
    /// Gets an entity by id 
    /// </summary>
    public Task<T?> GetAsync(TId id)
    {
        if (_entities.TryGetValue(id, out var ent))
            return Task.FromResult(ToDomain(id, ent));
        return Task.FromResult((T?)default);
    }

    /// <summary>
    /// Adds an entity to the storage
    /// </summary>
    /// <param name="domain">The entity to add</param> 
    /// <returns>The added entity</returns>
    /// <exception cref="Exception">If entity with the same id already exists</exception>
    public async Task<T> AddAsync(T domain)
    {
        var entity = ToEntity(domain);
        // TryAdd keeps the check and insert atomic, so two concurrent adds of one id cannot both
        // succeed.
        if (_entities.TryAdd(domain.Id, entity))
        {
            await SaveAsync();
            _logger.LogDebug("{Component}: Added {Id}", _file, domain.Id);
            return domain;
        }

        throw new Exception($"{_file}: Failed to add entity. {domain.Id} already exists.");
    }

    /// <summary>
    /// Updates an existing entity in the storage
    /// </summary>
    /// <param name="domain">The entity to update</param>
    /// <returns>The updated entity</returns>
    /// <exception cref="Exception">If entity does not exist</exception>
    public async Task<T> UpdateAsync(T domain)
    {
        var entity = ToEntity(domain);
        // The check and the assignment are separate steps, so a concurrent delete between them
        // lets this re-insert the entity.
        if (_entities.ContainsKey(domain.Id))
        {
            _entities[domain.Id] = entity;

            await SaveAsync();
            _logger.LogDebug("{Component}: Updated {Id}.", _file, domain.Id);
            return domain;
        }

        throw new Exception($"{_file}: Failed to update entity. {domain.Id} not found.");
    }
    
    /// <summary>
    /// Deletes an entity from the storage. Entity will be returned if successful.
    /// </summary>
    /// <param name="id">The entity to delete</param>
    /// <returns>The deleted entity</returns>
    /// <exception cref="Exception">if entity does not exist</exception>
    public async Task<T> DeleteAsync(TId id)
    {
        // The entity is removed from memory before saving; if the save throws it stays removed in
        // memory but remains in the file.
        if (_entities.TryRemove(id, out var entity))
        {
            await SaveAsync();
            _logger.LogInformation("{Component}: Deleted {Id}.", _file, id);
            return ToDomain(id, entity);
        }

        throw new Exception($"{_file}: Failed to delete entity. {id} not found.");
    }
    #endregion Methods

    #region Helpers
    protected async Task SaveAsync()
    {
        var sw = new Stopwatch();
        sw.Start();
        
        // Serializes writers so two saves never write the temporary file at once; the snapshot
        // written is whatever the dictionary holds at that moment.
        await _semaphore.WaitAsync();
        try
        {
            var file = Path.Combine(_path, _file);
            var tmp = file + ".tmp";
            // Writing to a temporary file first leaves the previous file intact if serialization
            // fails.
            await using (var fileStream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var snapshot = new ConcurrentDictionary<TId, TEnt>(_entities.ToArray());
                await MessagePackSerializer.SerializeAsync(fileStream, snapshot, _serializerOptions);
                await fileStream.FlushAsync();
            }

            // Overwrite replaces the old file in one step, so readers see either the old or the
            // new content.
            File.Move(tmp, file, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Component}: Failed to save. {Path}.", _file, _path);
            // Rethrown so the caller's operation fails; the in-memory change has already been
            // applied.
            throw;
        }
        finally
        {
            _semaphore.Release();
        }

        // Elapsed time includes waiting for the semaphore, not just the write.
        _logger.LogDebug("{Component}: Saved {Count} object(s). {Time}ms", _file, _entities.Count, sw.ElapsedMilliseconds);
    }
    #endregion Helpers
}
