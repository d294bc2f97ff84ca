// Stands in for the engine's serializer package: Serialization.UnitySerializer with the global
// SerializeAll and DoNotSerialize attributes. A binary round trip of a whole object graph that keeps
// every object's runtime type, shared references and cycles, and every instance field not left out.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// Marks a class whose public and private fields are all serialized. This stand-in serializes the
/// fields of every class that way, so the mark changes nothing here.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class SerializeAll : Attribute {
}

/// <summary>
/// A field or auto-property marked so, or a field whose declared type is marked so, is left out:
/// after a load it holds its type's default, as no constructor runs.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Event)]
public class DoNotSerialize : Attribute {
}

namespace Serialization {

	/// <summary>
	/// Format: every value is a tag byte (0 null, 1 reference to an object already written, 2 new
	/// value), then for a new value its type (index into the types written so far; a new index is
	/// followed by the assembly-qualified name) and its content. Strings and value types are written
	/// in full at each occurrence; every other object once, then by reference.
	/// </summary>
	public static class UnitySerializer {

		private const byte NULL = 0, REFERENCE = 1, VALUE = 2;

		public static byte[] Serialize(object item) {
			using (MemoryStream stream = new MemoryStream()) {
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
					new GraphWriter(writer).Write(item);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Reads one graph from the stream's current position. No constructor of the stored types
		/// runs: left-out fields are null or zero.
		/// </summary>
		public static T Deserialize<T>(Stream stream) {
			using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
				return (T)new GraphReader(reader).ReadGraph();
		}

		/// <summary>
		/// How a type is written: its fields, and for a type built on Dictionary, HashSet or List, the
		/// entries and the framework constructor that readies an uninitialized instance for them.
		/// </summary>
		private sealed class Shape {

			public FieldInfo[] fields;
			public Type collection;            // the Dictionary<,>, HashSet<> or List<> it is built on, or null
			public bool hashed;                // Dictionary or HashSet: filled once the whole graph is read
			public PropertyInfo comparer;      // hashed only
			public object defaultComparer;     // hashed only; written as null
			public ConstructorInfo constructor; // (IEqualityComparer<T>) when hashed, () for lists
			public MethodInfo add;             // HashSet<T>.Add
			public PropertyInfo count;
		}

		private static readonly ConcurrentDictionary<Type, Shape> SHAPES = new ConcurrentDictionary<Type, Shape>();

		private static Shape ShapeOf(Type type) {
			return SHAPES.GetOrAdd(type, MakeShape);
		}

		private static Shape MakeShape(Type type) {
			Shape shape = new Shape();
			for (Type t = type; t != null && shape.collection == null; t = t.BaseType) {
				if (!t.IsGenericType)
					continue;
				Type definition = t.GetGenericTypeDefinition();
				if (definition == typeof(Dictionary<,>) || definition == typeof(HashSet<>) || definition == typeof(List<>))
					shape.collection = t;
			}
			if (shape.collection != null && shape.collection.GetGenericTypeDefinition() != typeof(List<>)) {
				Type comparerType = typeof(IEqualityComparer<>).MakeGenericType(shape.collection.GetGenericArguments()[0]);
				shape.hashed = true;
				shape.comparer = shape.collection.GetProperty("Comparer");
				shape.defaultComparer = typeof(EqualityComparer<>).MakeGenericType(comparerType.GetGenericArguments())
					.GetProperty("Default").GetValue(null);
				shape.constructor = shape.collection.GetConstructor(new Type[] { comparerType });
				shape.add = shape.collection.GetMethod("Add");
			} else if (shape.collection != null) {
				shape.constructor = shape.collection.GetConstructor(Type.EmptyTypes);
			}
			if (shape.collection != null)
				shape.count = shape.collection.GetProperty("Count");
			// Fields of the framework collection itself are rebuilt through its constructor and
			// entries; only the fields declared below it are written.
			List<FieldInfo> fields = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(object) && t != shape.collection; t = t.BaseType)
				foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance |
				                                        BindingFlags.Public | BindingFlags.NonPublic))
					if (!LeftOut(field))
						fields.Add(field);
			shape.fields = fields.ToArray();
			return shape;
		}

		private static bool LeftOut(FieldInfo field) {
			Type type = field.FieldType;
#pragma warning disable SYSLIB0050 // [NonSerialized] is read, not formatter serialization
			if (field.IsNotSerialized || field.IsDefined(typeof(DoNotSerialize), true) ||
			    type.IsDefined(typeof(DoNotSerialize), false) ||
			    typeof(Delegate).IsAssignableFrom(type) || typeof(MemberInfo).IsAssignableFrom(type) ||
			    type.IsPointer || type == typeof(IntPtr) || type == typeof(UIntPtr))
				return true;
#pragma warning restore SYSLIB0050
			// The backing field of an auto-property marked [DoNotSerialize].
			string name = field.Name;
			if (!name.StartsWith("<") || !name.EndsWith(">k__BackingField"))
				return false;
			PropertyInfo property = field.DeclaringType.GetProperty(name.Substring(1, name.Length - 17),
				BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			return property != null && property.IsDefined(typeof(DoNotSerialize), true);
		}

		private sealed class GraphWriter {

			private readonly BinaryWriter writer;
			private readonly Dictionary<object, int> objects = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
			private readonly Dictionary<Type, int> types = new Dictionary<Type, int>();

			public GraphWriter(BinaryWriter writer) {
				this.writer = writer;
			}

			public void Write(object value) {
				// Delegates, reflection objects and pointers are not data: they load as null.
				if (value == null || value is Delegate || value is MemberInfo || value is Pointer ||
				    value is IntPtr || value is UIntPtr) {
					writer.Write(NULL);
					return;
				}
				Type type = value.GetType();
				if (!type.IsValueType && !(value is string)) {
					int id;
					if (objects.TryGetValue(value, out id)) {
						writer.Write(REFERENCE);
						writer.Write7BitEncodedInt(id);
						return;
					}
					objects.Add(value, objects.Count);
				}
				writer.Write(VALUE);
				WriteType(type);

				TypeCode code = Type.GetTypeCode(type);
				if (code != TypeCode.Object) {
					WritePrimitive(value, code);
				} else if (type.IsArray) {
					Array array = (Array)value;
					if (array.Rank != 1)
						throw new NotSupportedException("Only one-dimensional arrays are serialized: " + type);
					writer.Write7BitEncodedInt(array.Length);
					if (value is byte[])
						writer.Write((byte[])value);
					else
						foreach (object item in array)
							Write(item);
				} else {
					Shape shape = ShapeOf(type);
					if (shape.hashed) {
						object comparer = shape.comparer.GetValue(value);
						Write(comparer == shape.defaultComparer ? null : comparer);
					}
					foreach (FieldInfo field in shape.fields)
						Write(field.GetValue(value));
					if (shape.collection != null) {
						writer.Write7BitEncodedInt((int)shape.count.GetValue(value));
						if (value is IDictionary) {
							foreach (DictionaryEntry entry in (IDictionary)value) {
								Write(entry.Key);
								Write(entry.Value);
							}
						} else {
							foreach (object item in (IEnumerable)value)
								Write(item);
						}
					}
				}
			}

			private void WriteType(Type type) {
				int index;
				if (types.TryGetValue(type, out index)) {
					writer.Write7BitEncodedInt(index);
					return;
				}
				types.Add(type, types.Count);
				writer.Write7BitEncodedInt(types.Count - 1);
				writer.Write(type.AssemblyQualifiedName);
			}

			private void WritePrimitive(object value, TypeCode code) {
				// Enums come here with their underlying type's code.
				switch (code) {
				case TypeCode.Boolean: writer.Write(Convert.ToBoolean(value)); break;
				case TypeCode.Char: writer.Write((ushort)(char)value); break; // a lone surrogate is kept too
				case TypeCode.SByte: writer.Write(Convert.ToSByte(value)); break;
				case TypeCode.Byte: writer.Write(Convert.ToByte(value)); break;
				case TypeCode.Int16: writer.Write(Convert.ToInt16(value)); break;
				case TypeCode.UInt16: writer.Write(Convert.ToUInt16(value)); break;
				case TypeCode.Int32: writer.Write(Convert.ToInt32(value)); break;
				case TypeCode.UInt32: writer.Write(Convert.ToUInt32(value)); break;
				case TypeCode.Int64: writer.Write(Convert.ToInt64(value)); break;
				case TypeCode.UInt64: writer.Write(Convert.ToUInt64(value)); break;
				case TypeCode.Single: writer.Write((float)value); break;
				case TypeCode.Double: writer.Write((double)value); break;
				case TypeCode.Decimal: writer.Write((decimal)value); break;
				case TypeCode.DateTime: writer.Write(((DateTime)value).ToBinary()); break;
				case TypeCode.String: writer.Write((string)value); break;
				default: throw new NotSupportedException("Cannot serialize " + value.GetType());
				}
			}
		}

		private sealed class GraphReader {

			private readonly BinaryReader reader;
			private readonly List<object> objects = new List<object>();
			private readonly List<Type> types = new List<Type>();
			// Dictionaries and hash sets are filled last, once every key's fields hold their values.
			private readonly List<Action> fills = new List<Action>();

			public GraphReader(BinaryReader reader) {
				this.reader = reader;
			}

			public object ReadGraph() {
				object root = Read();
				foreach (Action fill in fills)
					fill();
				return root;
			}

			private object Read() {
				byte tag = reader.ReadByte();
				if (tag == NULL)
					return null;
				if (tag == REFERENCE)
					return objects[reader.Read7BitEncodedInt()];
				Type type = ReadType();

				TypeCode code = Type.GetTypeCode(type);
				if (code != TypeCode.Object) {
					object primitive = ReadPrimitive(code);
					return type.IsEnum ? Enum.ToObject(type, primitive) : primitive;
				}
				if (type.IsArray) {
					int length = reader.Read7BitEncodedInt();
					if (type == typeof(byte[])) {
						byte[] bytes = reader.ReadBytes(length);
						objects.Add(bytes);
						return bytes;
					}
					Array array = Array.CreateInstance(type.GetElementType(), length);
					objects.Add(array);
					for (int i = 0; i < length; i++)
						array.SetValue(Read(), i);
					return array;
				}

				object value = RuntimeHelpers.GetUninitializedObject(type);
				// Registered before its content is read, so a cycle back to it finds it.
				if (!type.IsValueType)
					objects.Add(value);
				Shape shape = ShapeOf(type);
				// Only the framework collection's own constructor runs, to ready its storage.
				if (shape.hashed)
					shape.constructor.Invoke(value, new object[] { Read() });
				else if (shape.collection != null)
					shape.constructor.Invoke(value, null);
				// A boxed struct is written into through its box.
				foreach (FieldInfo field in shape.fields)
					field.SetValue(value, Read());
				if (shape.collection == null)
					return value;

				int count = reader.Read7BitEncodedInt();
				if (!shape.hashed) {
					IList list = (IList)value;
					for (int i = 0; i < count; i++)
						list.Add(Read());
				} else if (value is IDictionary) {
					object[] keys = new object[count], values = new object[count];
					for (int i = 0; i < count; i++) {
						keys[i] = Read();
						values[i] = Read();
					}
					IDictionary dictionary = (IDictionary)value;
					fills.Add(() => {
						for (int i = 0; i < count; i++)
							dictionary.Add(keys[i], values[i]);
					});
				} else {
					object[] items = new object[count];
					for (int i = 0; i < count; i++)
						items[i] = Read();
					fills.Add(() => {
						foreach (object item in items)
							shape.add.Invoke(value, new object[] { item });
					});
				}
				return value;
			}

			private Type ReadType() {
				int index = reader.Read7BitEncodedInt();
				if (index < types.Count)
					return types[index];
				types.Add(Type.GetType(reader.ReadString(), true));
				return types[index];
			}

			private object ReadPrimitive(TypeCode code) {
				switch (code) {
				case TypeCode.Boolean: return reader.ReadBoolean();
				case TypeCode.Char: return (char)reader.ReadUInt16();
				case TypeCode.SByte: return reader.ReadSByte();
				case TypeCode.Byte: return reader.ReadByte();
				case TypeCode.Int16: return reader.ReadInt16();
				case TypeCode.UInt16: return reader.ReadUInt16();
				case TypeCode.Int32: return reader.ReadInt32();
				case TypeCode.UInt32: return reader.ReadUInt32();
				case TypeCode.Int64: return reader.ReadInt64();
				case TypeCode.UInt64: return reader.ReadUInt64();
				case TypeCode.Single: return reader.ReadSingle();
				case TypeCode.Double: return reader.ReadDouble();
				case TypeCode.Decimal: return reader.ReadDecimal();
				case TypeCode.DateTime: return DateTime.FromBinary(reader.ReadInt64());
				case TypeCode.String: return reader.ReadString();
				default: throw new NotSupportedException("Cannot deserialize type code " + code);
				}
			}
		}
	}
}
