// Stand-in for Windows.Storage.ApplicationData (WinRT): the package's local settings, held in
// memory for the life of the process. A missing key reads null, as on Windows.
using System.Collections.Concurrent;

namespace Windows.Storage;

public sealed class ApplicationData
{
    private ApplicationData() { }

    public static ApplicationData Current { get; } = new();

    public ApplicationDataContainer LocalSettings { get; } = new();
}

public sealed class ApplicationDataContainer
{
    public ApplicationDataContainerSettings Values { get; } = new();
}

public sealed class ApplicationDataContainerSettings
{
    private readonly ConcurrentDictionary<string, object> _values = new();

    public object? this[string key]
    {
        get => _values.TryGetValue(key, out var value) ? value : null;
        set
        {
            if (value is null) _values.TryRemove(key, out _);
            else _values[key] = value;
        }
    }

    public bool Remove(string key) => _values.TryRemove(key, out _);
}
