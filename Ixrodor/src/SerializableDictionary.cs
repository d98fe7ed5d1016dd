/*
 * Lets XmlSerializer write and read a Dictionary as a root element named dictionary. The root
 * holds one item element per entry, each with key and value children whose contents come from
 * static serializers for TKey and TValue.
 */
namespace Ixrodor {

  using System.Collections.Generic;
  using System.Xml.Schema;
  using System.Xml;
  using System.Xml.Serialization;

  /// <summary>
  /// XmlSerializer でシリアライズ可能な Dictionary です。
  /// </summary>
  [XmlRoot("dictionary")]
  public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable {
    private static readonly XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
    private static readonly XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

    public SerializableDictionary() { }
    public SerializableDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }

    public XmlSchema GetSchema() {
      return null;
    }

    /// <summary>
    /// An empty root is consumed and leaves the dictionary unchanged; entries read are added with
    /// Add, so a duplicate key throws.
    /// </summary>
    public void ReadXml(XmlReader reader) {
      if (reader.IsEmptyElement) {
        reader.Read();
        return;
      }
      reader.ReadStartElement();
      while (reader.NodeType != XmlNodeType.EndElement) {
        reader.ReadStartElement("item");
        var key = ReadElement<TKey>("key", reader, keySerializer);
        var value = ReadElement<TValue>("value", reader, valueSerializer);
        reader.ReadEndElement();
        // Skips whitespace so the loop test sees the next item or the closing root tag.
        reader.MoveToContent();
        this.Add(key, value);
      }
      reader.ReadEndElement();
    }

    /// <summary>
    /// Writes only the items; XmlSerializer writes the enclosing dictionary element around this
    /// call.
    /// </summary>
    public void WriteXml(XmlWriter writer) {
      foreach (var kvp in this) {
        writer.WriteStartElement("item");
        WriteElement("key", writer, keySerializer, kvp.Key);
        WriteElement("value", writer, valueSerializer, kvp.Value);
        writer.WriteEndElement();
      }
    }

    private static T ReadElement<T>(string name, XmlReader reader, XmlSerializer serializer) {
      reader.ReadStartElement(name);
      var result = (T)serializer.Deserialize(reader);
      reader.ReadEndElement();
      return result;
    }

    private static void WriteElement<T>(string name, XmlWriter writer, XmlSerializer serializer, T value) {
      writer.WriteStartElement(name);
      // The serializer adds its own element inside, so a string key appears as key wrapping a
      // string element.
      serializer.Serialize(writer, value);
      writer.WriteEndElement();
    }
  }
}
