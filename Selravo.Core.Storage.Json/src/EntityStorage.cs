/*
 * Keeps a collection of aggregates in memory as a concurrent dictionary of stored entities keyed
 * by id, and rewrites the whole dictionary to one JSON file after each add, update or delete.
 * InitAsync has to run first: it creates the folder, then loads the file or, if none exists,
 * writes an empty one. Subclasses supply the mapping between domain objects and entities, and
 * reads convert entities back on each call. Each save writes a temporary file and moves it over
 * the target, one save at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Domain.Storage;


namespace Selravo.Core.Storage.Json;


public abstract class EntityStorage<T,TEnt, TId> : IStorage<T, TId> where T : AggregateRoot<TId> 
{
    protected readonly JsonSerializerOptions _serializerOptions;
    private readonly ILogger _logger;
    private readonly string _path;
    private readonly string _file;

    
    private bool _initialized;
    /// <summary>
    /// One slot, so only one save touches the files at a time; the dictionary itself is changed
    /// outside this lock.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    /// <summary>
    /// Replaced as a whole by InitAsync when the file is loaded.
    /// </summary>
    protected ConcurrentDictionary<TId, TEnt> _entities;

    protected EntityStorage(JsonStorageOptions options)
    {
        _serializerOptions = JsonStorageSerializerOptions.GetSerializerOptions();
        _logger = options.Logger;
        _path = options.Path;
        _file = options.File;
        _semaphore = new SemaphoreSlim(1, 1);
        _entities = new ConcurrentDictionary<TId, TEnt>();
    }

    public async Task InitAsync()
    {
        try
        {
            // Has no effect when the folder already exists.
            Directory.CreateDirectory(_path);
            var filePath = Path.Combine(_path, _file);

            if (File.Exists(filePath))
            {
                using var s = File.OpenRead(filePath);
                var data = await JsonSerializer.DeserializeAsync<ConcurrentDictionary<TId, TEnt>>(s, _serializerOptions);
                // Deserialization yields null when the file holds the JSON literal null, so fall
                // back to an empty dictionary.
                _entities = data ?? new ConcurrentDictionary<TId, TEnt>();
            }
            else
                await SaveAsync();

            _initialized = true;
            _logger.LogInformation("{Component}: Initialized {Count} objects", _file, _entities.Count);
        }
        catch (Exception ex)
        {
            _logger.LogCritical("{Component}: Failed to initialize. {Path}. {Inner}", _file, _path, ex.StackTrace ?? "");
            // Rethrows wrapped with the file name and folder, keeping the original exception as
            // inner.
            throw new Exception(_file + ": Failed to initialize. " + _path + ".", ex);
        }
    }
    
    protected abstract TEnt ToEntity(T domain);

    protected abstract T ToDomain(TId id, TEnt entity);

    public bool Initialized => _initialized;
    
    public string Filename => _file;

    public int Count => _entities.Count;
    
    public Task<List<T>> GetAllAsync()
    {
        return Task.FromResult(_entities.Select(e => ToDomain(e.Key, e.Value)).ToList());
    }

    public Task<T?> GetAsync(TId id)
    {
        return _entities.TryGetValue(id, out var entity) ? Task.FromResult<T?>(ToDomain(id, entity)) : Task.FromResult<T?>(null);
    }

    public async Task<T> AddAsync(T domain)
    {
        var entity = ToEntity(domain);
        
        // TryAdd returns false for an existing id, and then nothing is saved.
        if(_entities.TryAdd(domain.Id, entity))
        {
            await SaveAsync();
            _logger.LogDebug("{Component}: Added {Id}", _file, domain.Id);
            return domain;
        }

        throw new Exception($"{_file}: Failed to add entity. {domain.Id} already exists.");
    }

    public async Task<T> UpdateAsync(T domain)
    {
        var entity = ToEntity(domain);
        
        // Checking first means update never creates an entry, because the indexer below would
        // insert a missing key.
        if(_entities.ContainsKey(domain.Id))
        {
            _entities[domain.Id] = entity;
            await SaveAsync();
            _logger.LogDebug("{Component}: Updated {Id}.", _file, domain.Id);
            return domain;
        }

        throw new Exception($"{_file}: Failed to update entity. {domain.Id} not found.");
    }

    public async Task<T> DeleteAsync(TId id)
    {
        // The entry leaves memory before the file is rewritten.
        if (_entities.TryRemove(id, out var entity))
        {
            await SaveAsync();
            _logger.LogInformation("{Component}: Deleted {Id}.", _file, id);
            return ToDomain(id, entity);
        }
        
        throw new Exception($"{_file}: Failed to delete entity. {id} not found.");
    }

    private async Task SaveAsync()
    {
        var sw = new System.Diagnostics.Stopwatch();
        sw.Start();
        
        await _semaphore.WaitAsync();
        try
        {
            var path = Path.Combine(_path, _file);
            // Serializing to a separate file first means the target is replaced only by a fully
            // written file.
            var tmp = path + ".tmp";

            await using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, _entities, _serializerOptions);
                await stream.FlushAsync();
            }

            // Overwrite is true, so an existing data file is replaced.
            File.Move(tmp, path, true);
        }
        finally
        {
            _semaphore.Release();
        }
        
        // The time includes any wait for the semaphore.
        _logger.LogDebug("{Component}: Saved {Count} object(s). {Time}ms", _file, _entities.Count, sw.ElapsedMilliseconds);
    }
}
