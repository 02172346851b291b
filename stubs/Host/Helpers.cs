// Stand-ins for the host's shared helpers.
namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while it fails with an IO error.</summary>
        public static void PerformIOActionWithRetry(Action action, int tries = 5)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < tries)
                {
                    Thread.Sleep(50 * attempt);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class TupleExtensions
    {
        /// <summary>True when every item of the tuple is null.</summary>
        public static bool IsNull<T1, T2, T3>(this (T1, T2, T3) tuple)
            => tuple.Item1 is null && tuple.Item2 is null && tuple.Item3 is null;
    }

    /// <summary>
    /// At most <c>capacity</c> entries, each kept for <c>maxAge</c>; the least recently used entry
    /// goes first when full.
    /// </summary>
    public class LruCache<TKey, TValue> where TKey : notnull
    {
        private readonly int _capacity;
        private readonly TimeSpan _maxAge;
        private readonly Action<TKey, TValue>? _onRemoved;
        private readonly Dictionary<TKey, LinkedListNode<(TKey key, TValue value, DateTime added)>> _map;
        private readonly LinkedList<(TKey key, TValue value, DateTime added)> _order = new();

        public LruCache(int capacity, TimeSpan maxAge, IEqualityComparer<TKey>? comparer, Action<TKey, TValue>? onRemoved)
        {
            _capacity = capacity;
            _maxAge = maxAge;
            _onRemoved = onRemoved;
            _map = new(comparer);
        }

        public TValue? GetValueOrDefault(TKey key)
        {
            lock (_order)
            {
                if (!_map.TryGetValue(key, out var node))
                    return default;
                if (DateTime.UtcNow - node.Value.added > _maxAge)
                {
                    Remove(node);
                    return default;
                }

                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_order)
            {
                if (_map.TryGetValue(key, out var old))
                    Remove(old);
                _map[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                if (_map.Count > _capacity)
                    Remove(_order.Last!);
            }
        }

        private void Remove(LinkedListNode<(TKey key, TValue value, DateTime added)> node)
        {
            _order.Remove(node);
            _map.Remove(node.Value.key);
            _onRemoved?.Invoke(node.Value.key, node.Value.value);
        }
    }
}
