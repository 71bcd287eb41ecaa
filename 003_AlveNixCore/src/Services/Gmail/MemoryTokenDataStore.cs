/*
 * Holds Google API data-store entries in a process-local concurrent dictionary, storing each value
 * as JSON text on store and deserializing it on get, so entries last only as long as this
 * instance.
 */
using System.Collections.Concurrent;
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace AlveNix.Core.Services.Gmail;

public sealed class MemoryTokenDataStore : IDataStore
{
    private readonly ConcurrentDictionary<string, string> _items = new();

    /// <summary>
    /// Prefixing the type's full name keeps one key stored under different types as separate
    /// entries.
    /// </summary>
    private static string Key<T>(string key) => typeof(T).FullName + "-" + key;

    public Task StoreAsync<T>(string key, T value)
    {
        _items[Key<T>(key)] = NewtonsoftJsonSerializer.Instance.Serialize(value);
        return Task.CompletedTask;
    }

    public Task DeleteAsync<T>(string key)
    {
        _items.TryRemove(Key<T>(key), out _);
        return Task.CompletedTask;
    }

    public Task<T> GetAsync<T>(string key)
    {
        // A missing key yields default(T), null for reference types, rather than throwing.
        if (!_items.TryGetValue(Key<T>(key), out var json))
            return Task.FromResult(default(T)!);
        return Task.FromResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(json));
    }

    public Task ClearAsync()
    {
        _items.Clear();
        return Task.CompletedTask;
    }
}
