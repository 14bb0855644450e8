// Stands in for the Hostpanel plug-in SDK: the host's key-value store for plug-ins, and its in-memory form.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The host's store of a plug-in's own values.</summary>
public interface IPluginStore
{
    /// <returns>The value under the key, or null when none is kept.</returns>
    Task<string?> GetAsync(string key, CancellationToken ct);
}

/// <summary>The store that keeps a value for a given time.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <exception cref="PluginStoreQuotaException">The store holds as many keys as it may.</exception>
    Task SetAsync(string key, string value, TimeSpan expiry, CancellationToken ct);
}

/// <summary>Thrown when a plug-in's store is full.</summary>
public sealed class PluginStoreQuotaException(string message) : Exception(message);

/// <summary>The host's store held in memory: a value expires after its time, and no more than the given number of keys is held.</summary>
public sealed class InMemoryPluginStore(int maxKeys, TimeProvider? time = null) : IPluginStoreAdvanced
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Dictionary<string, (string Value, DateTimeOffset Expires)> _values = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_values)
        {
            DropExpired();
            return Task.FromResult(_values.TryGetValue(key, out var entry) ? entry.Value : null);
        }
    }

    public Task SetAsync(string key, string value, TimeSpan expiry, CancellationToken ct)
    {
        lock (_values)
        {
            DropExpired();
            if (!_values.ContainsKey(key) && _values.Count >= maxKeys)
            {
                throw new PluginStoreQuotaException($"The plug-in store holds its {maxKeys} keys already.");
            }

            _values[key] = (value, _time.GetUtcNow() + expiry);
            return Task.CompletedTask;
        }
    }

    private void DropExpired()
    {
        var now = _time.GetUtcNow();
        foreach (var key in _values.Where(pair => pair.Value.Expires <= now).Select(pair => pair.Key).ToList())
        {
            _values.Remove(key);
        }
    }
}
