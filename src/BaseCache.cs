/*
 * Keeps values in memory under keys, backed by one ConcurrentDictionary so concurrent callers can
 * share it. Save, Get, Delete and Clean report failure as a returned Errors instead of throwing,
 * with null meaning success. Any exception from the dictionary, such as the one a null key causes,
 * is caught and turned into an Errors carrying its message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace common_agent
{
    public class BaseCache<TKey, TValue> : IAgentCache<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, TValue> _items;

        public BaseCache()
        {
            _items = new ConcurrentDictionary<TKey, TValue>();
        }

        public IList<TValue> All()
        {
            // Returns a new list copied from the values at call time, so later saves or deletes do
            // not change it.
            return _items.Values.ToList();
        }

        public Errors Save(TKey key, TValue item)
        {
            Errors e = null;
            try {
                // Replaces any value already stored under the key, so saving twice keeps only the
                // second item.
                _items.AddOrUpdate(key, item, (k, _) => item);
            }
            catch (Exception ex) {
                e = new Errors(ex.Message);
            }
            return e;
        }

        public bool Contains(TKey key)
        {
            return _items.ContainsKey(key);
        }

        public (TValue, Errors) Get(TKey key)
        {
            Errors e = null;
            var v = default(TValue);
            try {
                if (!_items.TryGetValue(key, out v))
                {
                    // On a missing key the value stays default(TValue) and the shared ErrNotFound
                    // instance is returned, so callers can test for it by reference.
                    e = Constants.ErrNotFound;
                }
            }
            catch (Exception ex) {
                e = new Errors(ex.Message);
            }
            return (v, e);
        }

        public Errors Delete(TKey key)
        {
            Errors e = null;
            try {
                if (!_items.TryRemove(key, out TValue _))
                {
                    e = Constants.ErrNotFound;
                }
            }
            catch (Exception ex) {
                e = new Errors(ex.Message);
            }
            return e;
        }

        public Errors Clean()
        {
            Errors e = null;
            try {
                _items?.Clear();
            }
            catch (Exception ex) {
                e = new Errors(ex.Message);
            }
            return e;
        }
    }
}
