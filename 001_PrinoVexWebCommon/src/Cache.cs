/*
 * Keeps up to a fixed number of key/value pairs and evicts the least recently used one when a new
 * key arrives in a full cache. A dictionary maps each key to its node in a linked list ordered
 * from least to most recently used. Both structures are changed only while holding the lock on the
 * list.
 */
using System.Collections.Generic;

namespace PrinoVex.Web.Common
{
    public class Cache<TKey, TValue>
    {
        /// <summary>
        /// Count of keys at which adding a new key first evicts the oldest entry; for example with
        /// 2, adding A, adding B, reading A, then adding C evicts B.
        /// </summary>
        private readonly int Capacity;
        private Dictionary<TKey, LinkedListNode<CacheItem<TKey, TValue>>> cacheMap;
        private LinkedList<CacheItem<TKey, TValue>> leastRecentlyUsedCache;

        public Cache(int Capacity)
        {
            cacheMap = new Dictionary<TKey, LinkedListNode<CacheItem<TKey, TValue>>>();
            leastRecentlyUsedCache = new LinkedList<CacheItem<TKey, TValue>>();
            this.Capacity = Capacity;
        }

        public bool Retrieve(TKey Key, out TValue Value)
        {
            Value = default(TValue);
            LinkedListNode<CacheItem<TKey, TValue>> Node;
            // The lock on the list guards the map too, so a node cannot be evicted between the
            // lookup and the move.
            lock (leastRecentlyUsedCache)
            {
                if (cacheMap.TryGetValue(Key, out Node))
                {
                    Value = Node.Value.Value;
                    leastRecentlyUsedCache.Remove(Node);
                    // Moving the hit to the tail marks it most recently used, so the head stays
                    // the next eviction candidate.
                    leastRecentlyUsedCache.AddLast(Node);
                    return true;
                }
            }
            return false;
        }

        public void Add(TKey Key, TValue Value)
        {
            lock (leastRecentlyUsedCache)
            {
                // Only a new key evicts: replacing an existing key in a full cache frees its own
                // place below.
                if (cacheMap.Count >= Capacity && !cacheMap.ContainsKey(Key))
                    RemoveFirst();

                LinkedListNode<CacheItem<TKey, TValue>> Node = new LinkedListNode<CacheItem<TKey, TValue>>(new CacheItem<TKey, TValue>(Key, Value));
                leastRecentlyUsedCache.AddLast(Node);
                // The new node is already at the tail, so dropping the old node here leaves one
                // node per key, and a replaced value counts as freshly used.
                if (cacheMap.ContainsKey(Key))
                {
                    leastRecentlyUsedCache.Remove(cacheMap[Key]);
                    cacheMap.Remove(Key);

                }
                cacheMap.Add(Key, Node);
            }
        }

        private void RemoveFirst()
        {
            // Monitor locks are reentrant, so taking this lock again while Add already holds it
            // does not block.
            lock (leastRecentlyUsedCache)
            {
                LinkedListNode<CacheItem<TKey, TValue>> firstNode = leastRecentlyUsedCache.First;
                leastRecentlyUsedCache.RemoveFirst();
                cacheMap.Remove(firstNode.Value.Key);
            }
        }
    }

    public class CacheItem<TKey, TValue>
    {
        private readonly TKey key;
        private readonly TValue value;

        public TKey Key
        {
            get { return key; }
        }

        public TValue Value
        {
            get { return value; }
        }

        public CacheItem(TKey Key, TValue Value)
        {
            this.key = Key;
            this.value = Value;
        }
    }
}
