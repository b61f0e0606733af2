using System.Collections.Generic;
using System.Diagnostics;

namespace DorteVel.Collections.Generic {
   /// <summary>
   /// A read only view of a dictionary, shown in the debugger through ReadOnlyDictionaryDebugView.
   /// </summary>
   [DebuggerDisplay("Count = {Count}")]
   [DebuggerTypeProxy(typeof(ReadOnlyDictionaryDebugView<,>))]
   internal class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue> {
      public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
         : base(dictionary) {
      }
   }
}
