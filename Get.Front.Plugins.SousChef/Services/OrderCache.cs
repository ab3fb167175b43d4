/*
 * Keeps an in-memory map from order id to an object of type T and mirrors it to a JSON file in the
 * plugin's data storage directory. The constructor reloads that file when it exists. Add, update,
 * delete and clear each change the map and then rewrite the whole file from a snapshot, holding
 * one shared lock. Lookups by id take the same lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Get.Front.Plugins.SousChef.Services;

internal class OrderCache<T> : IOrderCache<T> where T : class
{
    private readonly ConcurrentDictionary<Guid, T> _cache = new();
    private readonly string _cacheFilePath;
    private object _locker = new();

    public OrderCache(string cacheFileName)
    {
        if (cacheFileName == null) throw new ArgumentNullException(nameof(cacheFileName));

        // The file name is relative to the directory the integration provides, so caches with
        // different names keep separate files.
        _cacheFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), cacheFileName);

        if (File.Exists(_cacheFilePath))
        {
            PluginContext.Log.Info($"Загрузка кэша {typeof(T).Name} из файла {_cacheFilePath}...");
            var cache = JsonConvert.DeserializeObject<Dictionary<Guid, T>>(File.ReadAllText(_cacheFilePath));
            // A file that deserializes to null yields an empty cache instead of a null field.
            this._cache = cache != null ? new ConcurrentDictionary<Guid, T>(cache) : new ConcurrentDictionary<Guid, T>();
        }
    }

    #region IOrderCache

    public void Dispose()
    {
    }

    public List<T> GetOrders() => _cache.Values.ToList();

    public bool Contains(Guid orderId)
    {
        lock (_locker)
            return _cache.ContainsKey(orderId);
    }

    public bool TryGetById(Guid orderId, out T param)
    {
        lock (_locker)
            return _cache.TryGetValue(orderId, out param);
    }

    public void AddOrUpdate(Guid orderId, T param)
    {
        // An empty id is ignored without error, so nothing is stored or written.
        if (orderId == Guid.Empty) return;
        if (param == null) throw new ArgumentNullException(nameof(param));

        lock (_locker)
        {
            _cache.AddOrUpdate(orderId, param, (guid, value) => param);
            // The snapshot is a plain dictionary, the same shape the constructor reads back.
            var dict = _cache.ToDictionary(t => t.Key, t => t.Value);
            File.WriteAllText(_cacheFilePath, JsonConvert.SerializeObject(dict));
        }
    }

    public void Delete(Guid orderId)
    {
        // Returning early skips the file rewrite when the id is absent.
        if (!Contains(orderId))
            return;

        lock (_locker)
        {
            _cache.TryRemove(orderId, out _);
            var dict = _cache.ToDictionary(t => t.Key, t => t.Value);
            File.WriteAllText(_cacheFilePath, JsonConvert.SerializeObject(dict));
        }
    }

    public IEnumerator<KeyValuePair<Guid, T>> GetEnumerator()
    {
        lock (_locker)
            return _cache.GetEnumerator();
    }

    public void Clear()
    {
        lock (_locker)
        {
            _cache.Clear();
            // Очищаем файл
            var dict = _cache.ToDictionary(t => t.Key, t => t.Value);
            // Writing the empty snapshot leaves an empty JSON object, so the next load starts
            // empty.
            File.WriteAllText(_cacheFilePath, JsonConvert.SerializeObject(dict));
        }
    }

    #endregion // IOrderCache
    
    IEnumerator IEnumerable.GetEnumerator()
    {
        lock (_locker)
            return GetEnumerator();
    }
}
