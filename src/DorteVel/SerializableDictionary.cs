using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DorteVel
{
  /// <summary>
  /// Class for serializing and deserializing a dictionary.
  /// </summary>
  [XmlRoot("Dictionary")]
  internal class SerializableDictionary<TKey, TValue>
     : Dictionary<TKey, TValue>, IXmlSerializable
  {
    #region Private Fields

    internal const string dictelem = "Dictionary";
    internal const string entryelem = "Entry";
    internal const string keyatt = "key";
    internal const string typatt = "type";

    #endregion

    #region Public Methods

    /// <summary>
    /// This method is reserved and should not be used.  When
    /// implementing the IXmlSerializable interface, you should
    /// return null from this method, and instead if specifying
    /// a custom schema is required, apply the 
    /// <see cref="XmlSchemaProviderAttribute"/> to the class.
    /// </summary>
    /// <returns>
    /// An <see cref="XmlSchema"/> that describes the XML representation
    /// of the object that is produced by the 
    /// <see cref="IXmlSerializable.WriteXml"/> method
    /// and consumed by the 
    /// <see cref="IXmlSerializable.ReadXml"/> method.
    /// </returns>
    public XmlSchema GetSchema()
    {
      return null;
    }

    /// <summary>
    /// Generates an object from its XML representation.
    /// </summary>
    /// <param name="reader">
    /// The <see cref="XmlReader"/> stream from which the object is deserialized.
    /// </param>
    public void ReadXml(XmlReader reader)
    {
      // IsEmptyElement must be read before Read moves past the start tag; an empty Dictionary
      // element adds no entries.
      var isEmptyElement = reader.IsEmptyElement;
      reader.Read();

      if (isEmptyElement)
        return;

      // Each Entry holds the key as text and the value's assembly-qualified type name, which must
      // resolve and be assignable to TValue.
      while (reader.IsStartElement(entryelem))
      {
        reader.MoveToAttribute(keyatt);
        TKey key = (TKey)Convert.ChangeType(reader.GetAttribute(keyatt), typeof(TKey));
        reader.MoveToAttribute(typatt);
        Type valtype = Type.GetType(reader.GetAttribute(typatt));
        if (valtype == null || !typeof(TValue).IsAssignableFrom(valtype))
          throw new InvalidOperationException(string.Format(
            "Entry type \"{0}\" is not compatible with {1}.",
            reader.GetAttribute(typatt), typeof(TValue).FullName));
        // Steps from the Entry start tag onto the value's own element, where the type-specific
        // serializer must begin.
        reader.ReadStartElement(entryelem);
        //at value
        var valueSerializer = new XmlSerializer(valtype);
        var value = (TValue)valueSerializer.Deserialize(reader);
        // A key repeated in the XML replaces the earlier value instead of throwing.
        if (!ContainsKey(key))
          Add(key, value);
        else
          this[key] = value;
        reader.ReadEndElement();
      }
      // The Dictionary end tag is read too, so the caller goes on after it.
      reader.ReadEndElement();
    }

    /// <summary>
    /// Converts an object into its XML representation.
    /// </summary>
    /// <param name="writer">
    /// The <see cref="XmlWriter"/> stream to which the object is serialized.
    /// </param>
    public void WriteXml(XmlWriter writer)
    {
      // The caller has written the Dictionary start tag and writes its end tag.
      // Each entry records its value's runtime type so derived types round-trip; every value must
      // be non-null because GetType is called on it.
      foreach (var key in this.Keys)
      {
        writer.WriteStartElement(entryelem);
        writer.WriteStartAttribute(keyatt);
        // Keys are written with ToString and read back with Convert.ChangeType, so TKey must
        // survive that round trip, e.g. int 42 to "42" to 42.
        writer.WriteString(key.ToString());
        writer.WriteEndAttribute();
        var valtype = this[key].GetType();
        writer.WriteStartAttribute(typatt);
        writer.WriteString(valtype.AssemblyQualifiedName);
        writer.WriteEndAttribute();
        var value = this[key];
        var valueSerializer = new XmlSerializer(valtype);
        valueSerializer.Serialize(writer, value);
        writer.WriteEndElement();
      }
    }

    #endregion
  }
}
