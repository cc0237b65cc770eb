/*
 * Pools gas entities for reuse in first-in, first-out order. A linked list holds the order, and a
 * dictionary maps each item to its node so duplicates are rejected and arbitrary removal is
 * constant time. Shared gives one static pool per gas type.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RealSmoke;

public class GasEntityPool<T> where T : EntityGasBase
{
    public static readonly GasEntityPool<T> Shared = new();

    private readonly LinkedList<T> poolQueue = new();
    private readonly Dictionary<T, LinkedListNode<T>> poolMap = new();

    public int Count => poolQueue.Count;

    public void Add(T item)
    {
        // Items already pooled are ignored, so the list and map stay one-to-one.
        if (poolMap.ContainsKey(item))
            return;

        var node = poolQueue.AddLast(item);
        poolMap[item] = node;
    }

    public T TryPop()
    {
        // Returns null when empty; otherwise the oldest added item.
        if (poolQueue.First == null)
            return null;

        var item = poolQueue.First.Value;
        poolQueue.RemoveFirst();
        poolMap.Remove(item);

        return item;
    }

    public bool Remove(T item)
    {
        if (poolMap.TryGetValue(item, out var node))
        {
            poolQueue.Remove(node);
            poolMap.Remove(item);
            return true;
        }
        return false;
    }
}
