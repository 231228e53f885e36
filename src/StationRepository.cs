/*
 * Weather service contract: reads readings, optionally forced and cancellable, and exposes the
 * cache, last report and network-change hook.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ClearDesk;

internal interface IWeatherService {
    Task<WeatherReading> ReadAsync(bool force, CancellationToken cancellation);
    WeatherReading Cached { get; }
    void NetworkChanged();
    string LastReport { get; }
}

/// <summary>
/// Persists weather cache data through a load and save pair.
/// </summary>
internal interface IWeatherStore {
    WeatherCacheData Load();
    void Save(WeatherCacheData data);
}
