/*
 * Gives the debugger a flat view of a ReadOnlyDictionary: RootHidden on Items shows each pair
 * directly under the dictionary, and every read copies the pairs into a new array sized to the
 * current count.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace DorteVel.Collections.Generic {
   /// <summary>
   /// This class displays a read only dictionary in the debugger
   /// </summary>
   internal sealed class ReadOnlyDictionaryDebugView<TKey, TValue> {
      private readonly IDictionary<TKey, TValue> dict;

      public ReadOnlyDictionaryDebugView(ReadOnlyDictionary<TKey, TValue> dictionary) {
         if(dictionary == null) {
            throw new System.ArgumentNullException("dictionary");
         }
         dict = dictionary;
      }

      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      public KeyValuePair<TKey, TValue>[] Items {
         get {
            var items = new KeyValuePair<TKey, TValue>[dict.Count];
            dict.CopyTo(items, 0);
            return items;
         }
      }
   }
}
