namespace DorteVel
{
  /// <summary>
  /// An item that carries its own key, as IndexedList reads it.
  /// </summary>
  internal interface IIndexable<T>
  {
    T Index { get; }
  }
}
