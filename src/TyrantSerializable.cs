/*
 * Abstract base that gives subclasses two round trips: XML through XmlSerializer keyed on the
 * runtime type, and bytes through UnitySerializer. Both load paths build a new object and call
 * PostLoadInit on it before returning it, and CreateCopy chains the byte round trip. The
 * XmlInclude list lets XmlSerializer handle those derived types wherever a field is declared as
 * this base type.
 */
using System;
using Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

/// <summary>
/// Classes extending TyrantSerializable DO NOT recieve constructors
/// when being deserialized, so don't depend on anything that might
/// end up being null.
/// </summary>
[XmlInclude(typeof(GameSettings))]
[XmlInclude(typeof(Scoreboard))]
[XmlInclude(typeof(ScoreEntry))]
[XmlInclude(typeof(DamageBreakdownKey))]
[XmlInclude(typeof(DamageBreakdownValue))]
[XmlInclude(typeof(LuaAbilityInstance))]
[XmlInclude(typeof(LuaUltimateInstance))]
[XmlInclude(typeof(LuaPassiveInstance))]
[XmlInclude(typeof(LuaEffect))]
[XmlInclude(typeof(LuaObject))]
[XmlInclude(typeof(BattleSerializable))]
[XmlInclude(typeof(BattleTeamSerializable))]
[XmlInclude(typeof(BattlePlayerSerializable))]
[XmlInclude(typeof(BattleUnitSerializable))]
[XmlInclude(typeof(HexCoordinates))]
[XmlInclude(typeof(Move))]
[XmlInclude(typeof(MoveDirection))]
[XmlInclude(typeof(Effect))]
[Serializable]
[SerializeAll]
public abstract class TyrantSerializable {

	public virtual string ToXML() {
		XmlWriterSettings xmlSettings = new XmlWriterSettings();
		// With NewLineHandling set to None, newlines inside text values are written exactly as
		// they are, and Indent only formats the element layout.
		xmlSettings.NewLineHandling = NewLineHandling.None;
		xmlSettings.Indent = true;
		xmlSettings.OmitXmlDeclaration = true;
		StringWriter stringWriter = new StringWriter();
		XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();
		// Mapping an empty prefix to an empty namespace stops the serializer from adding the
		// default xsi and xsd declarations to the root element.
		nameSpace.Add("", "");
		XmlWriter writer = XmlWriter.Create(stringWriter, xmlSettings);
		// GetType() serializes the concrete subclass with all of its fields, not just the abstract
		// base.
		XmlSerializer serializer = new XmlSerializer(GetType());
		serializer.Serialize(writer, this, nameSpace);
		return stringWriter.ToString();
	}

	public byte[] ToByteArray() {
		return UnitySerializer.Serialize(this);
	}

	/// <summary>
	/// The current instance only supplies the type. The parsed data goes into the returned object,
	/// and this instance is left unchanged.
	/// </summary>
	public virtual object LoadFromXML(string xml) {
		XmlReaderSettings xmlSettings = new XmlReaderSettings();
		XmlReader reader = XmlReader.Create(new StringReader(xml), xmlSettings);
		XmlSerializer serializer = new XmlSerializer(GetType());
		TyrantSerializable result = (TyrantSerializable)serializer.Deserialize(reader);
		// Runs the subclass hook on the fresh object so it can rebuild any derived state before
		// callers use it.
		result.PostLoadInit();
		return result;
	}

	public virtual object LoadFromByteArray(byte[] byteArray) {
		using (MemoryStream stream = new MemoryStream()) {
			stream.Write(byteArray, 0, byteArray.Length);
			// The stream has to be rewound after the write, or the deserializer would start
			// reading at the end and find no data.
			stream.Seek(0, SeekOrigin.Begin);
			TyrantSerializable result = UnitySerializer.Deserialize<TyrantSerializable>(stream);
			result.PostLoadInit();
			return result;
		}
	}

	public virtual object CreateCopy() {
		// Produces an independent object by fully serializing and then deserializing, so each copy
		// costs a complete round trip.
		return LoadFromByteArray(ToByteArray());
	}

	/// <summary>
	/// The default does nothing. Subclasses override it to restore state after either load path.
	/// </summary>
	public virtual void PostLoadInit() {}
}
