/*
 * SimpleObjectCache is a shared, time-limited cache keyed by a method name and its argument array.
 * Entries are stored with an expiry in seconds. Reads treat expired entries as absent but do not
 * delete them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace StoryPlayer
{
    public class SimpleObjectCache
    {
        /// <summary>
        /// Keys compare structurally, so an argument array equal in content finds an earlier entry.
        /// </summary>
        readonly Dictionary<Tuple<string, object[]>, CacheEntry> _cache;

        public static readonly SimpleObjectCache Instance = new SimpleObjectCache(totalItems: 100);
        private int _limit;

        public int Count
        {
            get { return this._cache.Count; }
        }

        private SimpleObjectCache(int totalItems = 100)
        {
            this._limit = totalItems;
            this._cache = new Dictionary<Tuple<string, object[]>, CacheEntry>(new KeyComparer());
        }

        /// <summary>
        /// Returns null both for a missing key and for an expired entry, so a stored null cannot be
        /// told apart from a miss.
        /// </summary>
        public object Get(string method, object[] param)
        {
            CacheEntry obj;
            if (!_cache.TryGetValue(new Tuple<string, object[]>(method, param), out obj))
            {
                return null;
            }
            else if (obj.ExpireTime.CompareTo(DateTime.Now) < 0)
            {
                return null;
            }
            else {
                return obj.Obj;
            }
        }

        /// <summary>
        /// Returns every stored object, including expired ones, since values are not filtered by
        /// ExpireTime.
        /// </summary>
        public List<object> GetAll()
        {
            return this._cache.Values.Select(v => v.Obj).ToList();
        }

        /// <summary>
        /// The expire value is in seconds; zero or a negative value stores nothing and leaves any
        /// existing entry unchanged.
        /// </summary>
        public void Insert(string method, object[] param, object v, int expire = 0)
        {
            if (expire <= 0)
            {
                return;
            }
            var cache = new CacheEntry() { CreateTime = DateTime.Now, ExpireTime = DateTime.Now.AddSeconds(expire), Obj = v };
            // The indexer replaces an entry whose key is structurally equal, which also renews its
            // expiry.
            this._cache[new Tuple<string, object[]>(method, param)] = cache;
        }

        public bool Remove(string method, object[] param)
        {
            return this._cache.Remove(new Tuple<string, object[]>(method, param));
        }

        public void Clear()
        {
            _cache.Clear();
        }
    }

    class KeyComparer : IEqualityComparer<Tuple<string, object[]>>
    {
        /// <summary>
        /// The structural comparer compares the tuple item by item and the argument arrays element
        /// by element, so two separate arrays with equal contents match.
        /// </summary>
        public bool Equals(Tuple<string, object[]> x, Tuple<string, object[]> y) => StructuralComparisons.StructuralEqualityComparer.Equals(x, y);

        public int GetHashCode(Tuple<string, object[]> key) => StructuralComparisons.StructuralEqualityComparer.GetHashCode(key);
    }

    class CacheEntry
    {
        public DateTime CreateTime { get; set; }
        public DateTime ExpireTime { get; set; }
        public object Obj { get; set; }
    }
}
