using System;
using System.Collections.Generic;

namespace Platform.Utility
{
    /// <summary>
    /// A cache of at most maxCount items that drops the least recently used item when it grows
    /// beyond that. Items are looked up through indices, each with its own key, and an index loads
    /// a missing item itself. An item older than maxAge is loaded again when it is looked up. An
    /// item younger than minAge is never dropped, even when the cache is over maxCount, so it is
    /// not loaded again sooner than that (AvatarClient: no re-check within 30 seconds).
    /// </summary>
    public class LRUCache<T>
    {
        private readonly int maxCount;
        private readonly TimeSpan minAge;
        private readonly TimeSpan maxAge;

        /// <summary>
        /// The items, the most recently used first.
        /// </summary>
        private readonly LinkedList<Entry> entries = new LinkedList<Entry>();

        private readonly List<IndexBase> indices = new List<IndexBase>();

        public LRUCache(int maxCount, TimeSpan minAge, TimeSpan maxAge)
        {
            this.maxCount = maxCount;
            this.minAge = minAge;
            this.maxAge = maxAge;
        }

        public interface IIndex<K>
        {
            /// <summary>
            /// The item with the key, loaded if it is not in the cache or is older than maxAge.
            /// </summary>
            T this[K key] { get; }

            /// <summary>
            /// Puts the item in the cache in place of the one with the same key.
            /// </summary>
            void OverrideItem(T item);
        }

        /// <summary>
        /// Adds an index on the key that keySelector gives each item; loader loads the item for a
        /// key that is not in the cache. The name is shown in the log.
        /// </summary>
        public IIndex<K> AddIndex<K>(string name, Func<T, K> keySelector, Func<K, T> loader)
        {
            var index = new Index<K>(this, name, keySelector, loader);
            indices.Add(index);
            foreach (var entry in entries)
            {
                index.Add(entry);
            }
            return index;
        }

        public void Clear()
        {
            entries.Clear();
            foreach (var index in indices)
            {
                index.Clear();
            }
        }

        private void Store(T item)
        {
            var entry = new Entry(item, DateTime.UtcNow);
            entry.Node = entries.AddFirst(entry);
            foreach (var index in indices)
            {
                index.Add(entry);
            }
            DropLeastRecentlyUsed();
        }

        private void Remove(Entry entry)
        {
            entries.Remove(entry.Node);
            foreach (var index in indices)
            {
                index.Remove(entry);
            }
        }

        private void MarkAsUsed(Entry entry)
        {
            entries.Remove(entry.Node);
            entries.AddFirst(entry.Node);
        }

        private void DropLeastRecentlyUsed()
        {
            var node = entries.Last;
            while (entries.Count > maxCount && node != null)
            {
                var previous = node.Previous;
                if (DateTime.UtcNow - node.Value.Stored >= minAge)
                {
                    Remove(node.Value);
                }
                node = previous;
            }
        }

        private class Entry
        {
            public readonly T Item;
            public readonly DateTime Stored;
            public LinkedListNode<Entry> Node;

            public Entry(T item, DateTime stored)
            {
                Item = item;
                Stored = stored;
            }
        }

        private abstract class IndexBase
        {
            public abstract void Add(Entry entry);
            public abstract void Remove(Entry entry);
            public abstract void Clear();
        }

        private class Index<K> : IndexBase, IIndex<K>
        {
            private readonly LRUCache<T> cache;
            private readonly string name;
            private readonly Func<T, K> keySelector;
            private readonly Func<K, T> loader;
            private readonly Dictionary<K, Entry> entriesByKey = new Dictionary<K, Entry>();

            public Index(LRUCache<T> cache, string name, Func<T, K> keySelector, Func<K, T> loader)
            {
                this.cache = cache;
                this.name = name;
                this.keySelector = keySelector;
                this.loader = loader;
            }

            public T this[K key]
            {
                get
                {
                    Entry entry;
                    if (entriesByKey.TryGetValue(key, out entry))
                    {
                        if (DateTime.UtcNow - entry.Stored <= cache.maxAge)
                        {
                            cache.MarkAsUsed(entry);
                            return entry.Item;
                        }
                        UnityEngine.Debug.LogFormat("LRUCache {0}: item for {1} is older than {2}; loading it again.", name, key, cache.maxAge);
                        cache.Remove(entry);
                    }

                    T item = loader(key);
                    cache.Store(item);
                    return item;
                }
            }

            public void OverrideItem(T item)
            {
                Entry entry;
                if (entriesByKey.TryGetValue(keySelector(item), out entry))
                {
                    cache.Remove(entry);
                }
                cache.Store(item);
            }

            public override void Add(Entry entry)
            {
                entriesByKey[keySelector(entry.Item)] = entry;
            }

            public override void Remove(Entry entry)
            {
                K key = keySelector(entry.Item);
                Entry stored;
                if (entriesByKey.TryGetValue(key, out stored) && stored == entry)
                {
                    entriesByKey.Remove(key);
                }
            }

            public override void Clear()
            {
                entriesByKey.Clear();
            }
        }
    }
}
