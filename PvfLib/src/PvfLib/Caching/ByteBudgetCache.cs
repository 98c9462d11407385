/*
 * Caches values by key and evicts the least recently used entries when their measured sizes would
 * exceed a byte capacity. GetOrAdd shares one Lazy per key through the pending map, so concurrent
 * callers for the same key wait on a single load, and that load runs outside the lock. Recency is
 * kept in a linked list whose head is the oldest entry, and the dictionary points at its nodes.
 * Clear raises a generation counter, so loads already in flight return their value without
 * inserting it.
 */
namespace PvfLib.Caching;

/// <summary>按近似内存占用回收相互独立的缓存；过大值只返回给调用方，不放入缓存。</summary>
internal sealed class ByteBudgetCache<TKey, TValue> where TKey : notnull
{
    private readonly long capacity;
    private readonly Func<TValue, long> measure;
    private readonly object gate = new();
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Bytes)>> values = [];
    private readonly LinkedList<(TKey Key, TValue Value, long Bytes)> recent = [];
    private readonly Dictionary<TKey, Lazy<TValue>> pending = [];
    private long bytes;
    private int generation;

    public ByteBudgetCache(long capacity, Func<TValue, long> measure)
    {
        this.capacity = capacity;
        this.measure = measure;
    }

    internal int Count { get { lock (gate) return values.Count; } }
    internal long Bytes { get { lock (gate) return bytes; } }

    internal bool TryGet(TKey key, out TValue value)
    {
        lock (gate)
        {
            if (values.TryGetValue(key, out var node))
            {
                recent.Remove(node);
                recent.AddLast(node);
                value = node.Value.Value;
                return true;
            }
        }
        value = default!;
        return false;
    }

    internal TValue GetOrAdd(TKey key, Func<TKey, TValue> load)
    {
        Lazy<TValue> pendingLoad;
        int startGeneration;
        lock (gate)
        {
            // TryGet takes the same lock again, which a Monitor allows on one thread, and moves a
            // hit to the tail of the list.
            if (TryGet(key, out var cached)) return cached;
            if (!pending.TryGetValue(key, out pendingLoad!)) pending.Add(key, pendingLoad = new(() => load(key)));
            startGeneration = generation;
        }

        try
        {
            var value = pendingLoad.Value;
            // Sizes below 64 are counted as 64, so even a value measured at zero uses up some of
            // the budget.
            var valueBytes = Math.Max(64, measure(value));
            lock (gate)
            {
                if (startGeneration != generation) return value;
                // A value larger than the whole capacity is returned to the caller but never
                // stored. A key already stored by another caller is left alone.
                if (!values.ContainsKey(key) && valueBytes <= capacity)
                {
                    // Evicts from the head. The loop cannot run out of nodes: valueBytes <=
                    // capacity, and bytes reaches 0 once the list is empty.
                    while (valueBytes > capacity - bytes)
                    {
                        var first = recent.First!;
                        bytes -= first.Value.Bytes;
                        values.Remove(first.Value.Key);
                        recent.RemoveFirst();
                    }
                    values.Add(key, recent.AddLast((key, value, valueBytes)));
                    bytes += valueBytes;
                }
                return value;
            }
        }
        finally
        {
            // Removes the pending entry only if it is still this call's Lazy, because Clear may
            // have dropped it and another caller may have started a new one. Removing it also lets
            // a later call retry a load that threw.
            lock (gate)
                if (pending.TryGetValue(key, out var current) && ReferenceEquals(current, pendingLoad))
                    pending.Remove(key);
        }
    }

    internal void Clear()
    {
        lock (gate)
        {
            generation++;
            values.Clear();
            recent.Clear();
            pending.Clear();
            bytes = 0;
        }
    }
}
