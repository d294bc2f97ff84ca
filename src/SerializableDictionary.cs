using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

/// <summary>
/// A Dictionary that XmlSerializer can write and read back. Each entry is written as
/// &lt;item&gt;&lt;key&gt;…&lt;/key&gt;&lt;value&gt;…&lt;/value&gt;&lt;/item&gt;, the key and value by
/// XmlSerializers of the declared types, so a value of a subclass listed in the XmlInclude
/// attributes of TyrantSerializable keeps its type (xsi:type). It holds no fields of its own, so the
/// binary serializer and BattleCloner treat it as the Dictionary it is.
/// </summary>
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable {

	static XmlSerializer keySerializer;
	static XmlSerializer valueSerializer;

	public SerializableDictionary() {
	}

	static XmlSerializer KeySerializer {
		get { return keySerializer ?? (keySerializer = new XmlSerializer(typeof(TKey))); }
	}

	static XmlSerializer ValueSerializer {
		get { return valueSerializer ?? (valueSerializer = new XmlSerializer(typeof(TValue))); }
	}

	public XmlSchema GetSchema() {
		return null;
	}

	/// <summary>
	/// Adds the entries read to those already held; an empty element adds none.
	/// </summary>
	public void ReadXml(XmlReader reader) {
		bool wasEmpty = reader.IsEmptyElement;
		reader.Read();
		if (wasEmpty)
			return;

		reader.MoveToContent();
		while (reader.NodeType != XmlNodeType.EndElement) {
			reader.ReadStartElement("item");

			reader.ReadStartElement("key");
			TKey key = (TKey)KeySerializer.Deserialize(reader);
			reader.ReadEndElement();

			reader.ReadStartElement("value");
			TValue value = (TValue)ValueSerializer.Deserialize(reader);
			reader.ReadEndElement();

			Add(key, value);

			reader.ReadEndElement();
			reader.MoveToContent();
		}
		reader.ReadEndElement();
	}

	public void WriteXml(XmlWriter writer) {
		// The empty namespace keeps xmlns attributes off every key and value.
		XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();
		nameSpace.Add("", "");
		foreach (KeyValuePair<TKey, TValue> entry in this) {
			writer.WriteStartElement("item");

			writer.WriteStartElement("key");
			KeySerializer.Serialize(writer, entry.Key, nameSpace);
			writer.WriteEndElement();

			writer.WriteStartElement("value");
			ValueSerializer.Serialize(writer, entry.Value, nameSpace);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
	}
}
