/*
 * Keeps items in insertion order while keying each one by its own Index value, so items can be
 * fetched by key as well as by position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace DorteVel
{
  [Serializable]
  internal class IndexedList<TKey, TValue> : KeyedCollection<TKey, TValue>
    where TValue: IIndexable<TKey>
  {
    public IndexedList()
    {
    }

    public IndexedList(IEnumerable<TValue> items)
      : this()
    {
      this.AddRange(items);
    }

    [DebuggerStepThrough]
    protected override TKey GetKeyForItem(TValue item)
    {
      return item.Index;
    }

    [DebuggerStepThrough]
    public TValue ItemOrDefault(TKey key)
    {
      // A missing key returns a default value for TValue rather than throwing as the indexer does.
      if (base.Contains(key))
        return base[key];
      else
        return typeof(TValue).IsValueType
          ? (TValue)Activator.CreateInstance(typeof(TValue))
          : default(TValue);
    }
  }
}
