using System;
using System.Collections.Generic;

namespace common_agent
{
    /// <summary>
    /// Keyed store used by agents; operations report failure through Errors rather than exceptions.
    /// </summary>
    public interface IAgentCache<in TKey, TValue>
    {
        IList<TValue> All();

        Errors Save(TKey key, TValue item);

        bool Contains(TKey key);

        /// <summary>
        /// Returns the item together with an error when the lookup fails.
        /// </summary>
        ValueTuple<TValue, Errors> Get(TKey key);

        Errors Delete(TKey key);

        Errors Clean();
    }
}
