/*
 * A mutable key-value pair whose equality, hash and ordering all work on its ToString text, so the
 * display mode chosen at construction decides which pairs count as the same; in KeyOnly mode, for
 * example, two pairs with key 7 are equal whatever their values.
 */
using System;

namespace DorteVel.Collections.Generic {
   /// <summary>
   /// Serializable version of a read-write key value pair
   /// Can specify how to display (to string)
   /// </summary>
   [Serializable]
   internal class SettableKeyValuePair<TKey, TValue> : IEquatable<SettableKeyValuePair<TKey, TValue>>, IComparable<SettableKeyValuePair<TKey, TValue>> {
      public TKey Key;
      public TValue Value;

      public enum ToStringType {
         Classic,
         Modified,
         KeyOnly
      }

      private readonly ToStringType _stringType;

      public SettableKeyValuePair(TKey k, TValue v) {
         Key = k;
         Value = v;
         _stringType = ToStringType.Classic;
      }

      public SettableKeyValuePair(TKey k, TValue v, ToStringType stringMode) {
         Key = k;
         Value = v;
         _stringType = stringMode;
      }

      public static bool Equals(SettableKeyValuePair<TKey, TValue> x, SettableKeyValuePair<TKey, TValue> y) {
         // Compares display strings, so a Classic pair 1/2 ("[1, 2]") and a Modified pair 1/2 ("1
         // (2)") are unequal.
         return x.ToString().Equals(y.ToString());
      }

      public override string ToString() {
         switch(_stringType) {
            case ToStringType.Classic:
               return $"[{Key}, {Value}]";
            case ToStringType.Modified:
               return $"{Key} ({Value})";
            default:
               return Key.ToString();
         }
      }

      public override bool Equals(object obj) {
         if(obj is DBNull)
            return false;
         if(obj is SettableKeyValuePair<TKey, TValue>)
            return Equals((SettableKeyValuePair<TKey, TValue>)obj);
         // An object of any other type throws instead of returning false.
         throw new InvalidCastException($"Cannot compare {obj.GetType()} to {GetType()}");
      }

      public bool Equals(SettableKeyValuePair<TKey, TValue> other) {
         return Equals(this, other);
      }

      public override int GetHashCode() {
         // Hashing the same string that equality compares keeps equal pairs on equal hashes.
         return ToString().GetHashCode();
      }

      public int CompareTo(object other) {
         return CompareTo((SettableKeyValuePair<TKey, TValue>)other);
      }

      public int CompareTo(SettableKeyValuePair<TKey, TValue> other) {
         // Culture-sensitive text order, so Classic pairs sort by "[Key, Value]" and not by the
         // key's own order: key 10 sorts before key 9.
         return ToString().CompareTo(other.ToString());
      }
   }
}
