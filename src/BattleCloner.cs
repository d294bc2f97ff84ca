/*
 * Deep-copies a battle by reflection: Copy hands the battle to Clone, which returns primitives,
 * enums, strings, decimals, reflection objects and Unity objects as they are, drops delegates, and
 * copies arrays, dictionaries, generic lists and other objects field by field. One source-to-copy
 * map is shared by the whole walk, so an object reached twice gets a single copy and reference
 * cycles end. Field lists and parameterless constructors are cached per type in static
 * dictionaries. The finished copy gets PostLoadInit and is then bound to the original's rules,
 * map, network flag and debug log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

/// <summary>
/// Deep copies a battle, then binds the copy to the original's external context.
/// Preserves instance references with a full recursive copy of every non-constant reference in the object.
/// </summary>
public static class BattleCloner {

	private static readonly Dictionary<Type, FieldInfo[]> FIELDS = new Dictionary<Type, FieldInfo[]>();
	private static readonly Dictionary<Type, ConstructorInfo> CONSTRUCTORS = new Dictionary<Type, ConstructorInfo>();

	public static BattleSerializable Copy(BattleSerializable battle) {

		// The comparer matches keys by identity only, so two distinct objects that compare equal,
		// such as two Effects with the same id, turn and timer, still get separate copies.
		BattleSerializable copy = (BattleSerializable) BattleCloner.Clone(battle, new Dictionary<object, object>(ReferenceComparer.INSTANCE));
		copy.PostLoadInit();
		copy.BindContext(battle.rules, battle.map, battle.isNetworkedClient, battle.debugLog);
		return copy;
	}

	private static object Clone(object source, Dictionary<object, object> copies) {

		if (source == null)
			return null;

		Type type = source.GetType();

		if (type.IsPrimitive || type.IsEnum ||
		    type == typeof(string) || type == typeof(decimal) ||
		    source is MemberInfo    || // reflection looks like a dead end
		    source is UnityEngine.Object) // never clone a game object, could interfere with the real one
			return source;

		if (source is Delegate)
			return null;

		// GetObjectValue gives a separate boxed copy of the struct, whose fields are then replaced
		// by clones; value types are never put in the map because they have no identity.
		if (type.IsValueType)
			return CloneFields(source, RuntimeHelpers.GetObjectValue(source), copies);

		object copy;
		if (copies.TryGetValue(source, out copy))
			return copy;

		if (source is Array) {
			// create a new Array instance of the right type and size
			Array sourceArray = (Array) source;
			Array copyArray = Array.CreateInstance(type.GetElementType(), sourceArray.Length);
			// The array is registered before its elements are cloned, so an element that refers
			// back to the array gets this copy instead of recursing forever.
			copies[source] = copyArray;
			for (int i = 0; i < sourceArray.Length; i++) {
				copyArray.SetValue(BattleCloner.Clone(sourceArray.GetValue(i), copies), i);
			}
			return copyArray;
		}

		copy = BattleCloner.New(type);
		// Registered before filling for the same reason as arrays, so back references find this
		// copy.
		copies[source] = copy;

		if (source is IDictionary) {

			IDictionary copyDictionary = (IDictionary) copy;
			// New may have run a constructor that already added entries, so the copy is emptied
			// first.
			copyDictionary.Clear();
			foreach (DictionaryEntry entry in (IDictionary) source)
				copyDictionary.Add(Clone(entry.Key, copies), Clone(entry.Value, copies));
			return copy;
		}

		// Only generic lists such as List<T> take this path; a non-generic IList is copied field
		// by field instead.
		if (source is IList && type.IsGenericType) {

			IList copyList = (IList) copy;
			copyList.Clear();
			PropertyInfo capacityProperty = type.GetProperty("Capacity");
			if (capacityProperty != null && capacityProperty.CanWrite)
				capacityProperty.SetValue(copy, capacityProperty.GetValue(source, null), null);
			foreach (object item in (IList) source)
				copyList.Add(Clone(item, copies));
			return copy;
		}

		return CloneFields(source, copy, copies);
	}

	private static object CloneFields(object source, object copy, Dictionary<object, object> copies) {

		foreach (FieldInfo field in Fields(source.GetType()))
			field.SetValue(copy, Clone(field.GetValue(source), copies));
		return copy;
	}

	private static object New(Type type) {

		ConstructorInfo defaultConstructor;
		if (!CONSTRUCTORS.TryGetValue(type, out defaultConstructor))
			CONSTRUCTORS[type] = defaultConstructor =
				type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic |
				                    BindingFlags.Instance,
				                    null, Type.EmptyTypes, null);

		if (defaultConstructor != null)
			return defaultConstructor.Invoke(null);

		// without a parameterless constructor, create the object without running any constructor;
		// its fields are all overwritten by the copy anyway
		return FormatterServices.GetUninitializedObject(type);
	}

	private static FieldInfo[] Fields(Type type) {

		FieldInfo[] fields;
		if (FIELDS.TryGetValue(type, out fields))
			return fields;

		List<FieldInfo> fieldInfos = new List<FieldInfo>();
		// Each base type is read with DeclaredOnly so that private fields declared in base classes
		// are also copied.
		for (Type i = type; i != null && i != typeof(object); i = i.BaseType)
			foreach (FieldInfo field in
			         i.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public |
			                     BindingFlags.NonPublic | BindingFlags.Instance)) {

				// Skipped fields keep whatever New left in them, so references like an Effect's or
				// ability object's parent are not carried over.
				if (field.IsNotSerialized || field.IsDefined(typeof(DoNotSerialize), true) ||
				    field.FieldType.IsDefined(typeof(DoNotSerialize), false) ||
				    typeof(Delegate).IsAssignableFrom(field.FieldType)) {
					continue;
				}
				fieldInfos.Add(field);
			}

		fields = fieldInfos.ToArray();
		FIELDS[type] = fields;

		return fields;
	}

	private class ReferenceComparer : IEqualityComparer<object> {

		public static readonly ReferenceComparer INSTANCE = new ReferenceComparer();

		public bool Equals(object a, object b) {

			return a == b; // only equal if reference equals
		}

		public int GetHashCode(object item) {

			return RuntimeHelpers.GetHashCode(item);
		}
	}
}
