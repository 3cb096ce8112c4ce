// Stand-in of the time-tracking client's SDK (the host program that loads the plug-ins): its
// settings and shared helpers, called members only.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        /// <summary>The client's data folder.</summary>
        string DataDir();
    }

    /// <summary>
    /// The client's settings: named values read from settings.json in the data folder when it is
    /// there; subscribers hear of every change.
    /// </summary>
    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly object _lock = new();
        private Dictionary<string, JsonNode> _values;
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = dataDir;
            var file = Path.Combine(dataDir, "settings.json");
            _values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonNode>>(File.ReadAllText(file))
                : new Dictionary<string, JsonNode>();
        }

        public TimeSpan DayStartShift => DayStartShifting.DayStartShiftAppSettingsExtensions.GetDayStartShift(GetSnapshot());

        public IGlobalAppSettingsSnapshot GetSnapshot(object context = null, bool reload = false)
        {
            lock (_lock)
                return new Snapshot(_dataDir, new Dictionary<string, JsonNode>(_values));
        }

        public void Set<T>(string key, T value)
        {
            lock (_lock)
                _values = new Dictionary<string, JsonNode>(_values) { [key] = JsonSerializer.SerializeToNode(value) };
            Changed?.Invoke(GetSnapshot());
        }

        public IDisposable SafeSubscribe<T>(Action<T> onChanged) where T : IGlobalAppSettingsSnapshot
        {
            Action<IGlobalAppSettingsSnapshot> handler = snapshot => onChanged((T)snapshot);
            Changed += handler;
            return new Subscription(() => Changed -= handler);
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private class Snapshot(string dataDir, Dictionary<string, JsonNode> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) =>
                values.TryGetValue(key, out var value) && value != null ? value.Deserialize<T>() : default;

            public string DataDir() => dataDir;
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>Keeps the most recently used values, each for at most maxAge.</summary>
    public class LruCache<TKey, TValue>(int capacity, TimeSpan maxAge)
    {
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Added)>> _nodes = new();

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_order)
            {
                if (!_nodes.TryGetValue(key, out var node))
                    return default;
                _order.Remove(node);
                if (DateTime.UtcNow - node.Value.Added > maxAge)
                {
                    _nodes.Remove(key);
                    return default;
                }
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_order)
                {
                    if (_nodes.Remove(key, out var old))
                        _order.Remove(old);
                    _nodes[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                    if (_order.Count > capacity)
                    {
                        _nodes.Remove(_order.Last!.Value.Key);
                        _order.RemoveLast();
                    }
                }
            }
        }
    }
}
