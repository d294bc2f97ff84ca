using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// Deep copy of a battle, so the AI can run speculative simulations on a
/// throwaway copy of it. It copies the battle's object graph field by field
/// through reflection.
/// </summary>
//
// Delegates, reflection members and Unity objects are not copied: delegates arrive
// null, the others are shared with the source. Fields marked NonSerialized or
// DoNotSerialize, and delegate fields, are skipped and keep whatever the constructor
// gave them. Copy() rebinds the battle's context afterwards.
public static class BattleCloner {
    // Per type lookups. The dictionaries are not thread safe.
    private static readonly Dictionary<Type, FieldInfo[]> FIELDS = new Dictionary<Type, FieldInfo[]>();
    private static readonly Dictionary<Type, ConstructorInfo> CONSTRUCTORS = new Dictionary<Type, ConstructorInfo>();

    // Value equality would merge distinct instances that happen to contain equal value type
    // fields, so identity is what the cache is keyed on.
    private class ReferenceComparer : IEqualityComparer<object> {
        /// <summary>
        /// One shared comparer serves every copy, since it holds no state.
        /// </summary>
        public static readonly ReferenceComparer INSTANCE = new ReferenceComparer();
        public bool Equals(object a, object b) { return a == b; }
        /// <summary>
        /// Ignores any GetHashCode override, so mutable or value-equal objects still hash by
        /// identity.
        /// </summary>
        public int GetHashCode(object item) { return RuntimeHelpers.GetHashCode(item); }
    }

    public static BattleSerializable Copy(BattleSerializable battle) {
        BattleSerializable copy = (BattleSerializable)Clone(battle, new Dictionary<object, object>(ReferenceComparer.INSTANCE));
        // Rebuild what was not copied, and rebind the context of the source battle.
        copy.PostLoadInit();
        // The context is taken from the source battle, so the copy shares its rules, map and log
        // rather than copying them.
        copy.BindContext(battle.rules, battle.map, battle.isNetworkedClient, battle.debugLog);
        return copy;
    }

    // `copies` keeps one copy per source object, so two references to the same object
    // are still the same object in the copy.
    //
    // Only reference types are cached; value types are copied each time they are met.
    private static object Clone(object source, Dictionary<object, object> copies) {
        if (source == null) {
            return null;
        }
        Type type = source.GetType();
        // These are shared with the source rather than copied.
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || source is MemberInfo || source is UnityEngine.Object) {
            return source;
        }
        // Delegates are not copied.
        if (source is Delegate) {
            return null;
        }
        // Structs are copied by value, so they carry no identity to preserve.
        if (type.IsValueType) {
            // Boxing the value gives a separate box, so field writes land on the copy and not on
            // the source.
            return CloneFields(source, RuntimeHelpers.GetObjectValue(source), copies);
        }
        object copy;
        if (copies.TryGetValue(source, out copy)) {
            return copy;
        }
        Array array = source as Array;
        if (array != null) {
            Array result = Array.CreateInstance(type.GetElementType(), array.Length);
            // Registered before the elements are cloned, so an element that refers back to the
            // array gets this copy instead of recursing forever.
            copies[source] = result;
            for (int i=0; i < array.Length; i++) {
                result.SetValue(Clone(array.GetValue(i), copies), i);
            }
            return result;
        }
        copy = New(type);
        // Registered before the fields are cloned, for the same reason: cycles through this object
        // end at this entry.
        copies[source] = copy;
        IDictionary dictionary = source as IDictionary;
        if (dictionary != null) {
            IDictionary target = (IDictionary)copy;
            // The constructor may have filled the collection, so it is emptied before the source's
            // entries are added.
            target.Clear();
            foreach (DictionaryEntry entry in dictionary) {
                target.Add(Clone(entry.Key, copies), Clone(entry.Value, copies));
            }
            return copy;
        }
        IList list = source as IList;
        // Only generic lists are copied item by item; other IList types fall through to a field by
        // field copy.
        if (list != null && type.IsGenericType) {
            IList target = (IList)copy;
            target.Clear();
            // Reserve the same room in the copy as in the source.
            PropertyInfo capacity = type.GetProperty("Capacity");
            if (capacity != null && capacity.CanWrite) {
                // Setting Capacity before adding keeps the copy's capacity equal to the source's,
                // not the default growth.
                capacity.SetValue(copy, capacity.GetValue(source, null), null);
            }
            foreach (object item in list) {
                target.Add(Clone(item, copies));
            }
            return copy;
        }
        return CloneFields(source, copy, copies);
    }

    private static object CloneFields(object source, object copy, Dictionary<object, object> copies) {
        foreach (FieldInfo field in Fields(source.GetType())) {
            field.SetValue(copy, Clone(field.GetValue(source), copies));
        }
        return copy;
    }

    // Uses the type's parameterless constructor when it has one, so fields that are not
    // copied keep their constructed defaults; otherwise the instance is created without
    // running any constructor.
    private static object New(Type type) {
        ConstructorInfo constructor;
        if (!CONSTRUCTORS.TryGetValue(type, out constructor)) {
            // A null result is cached too, so types without a parameterless constructor are looked
            // up only once.
            constructor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            CONSTRUCTORS[type] = constructor;
        }
        if (constructor != null) {
            return constructor.Invoke(null);
        }
        // No constructor runs here, so skipped fields stay at their zero or null defaults.
        return FormatterServices.GetUninitializedObject(type);
    }

    // Instance fields of the type and its base types. Static fields are not copied, and
    // neither are fields marked NonSerialized or DoNotSerialize, fields whose type is marked
    // DoNotSerialize, or delegate fields.
    private static FieldInfo[] Fields(Type type) {
        FieldInfo[] fields;
        if (FIELDS.TryGetValue(type, out fields)) {
            return fields;
        }
        List<FieldInfo> result = new List<FieldInfo>();
        // DeclaredOnly plus walking the base types picks up private fields of base classes, which
        // GetFields alone would miss.
        for (Type current = type; current != null && current != typeof(object); current = current.BaseType) {
            foreach (FieldInfo field in current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                if (field.IsNotSerialized || field.IsDefined(typeof(DoNotSerialize), true) || field.FieldType.IsDefined(typeof(DoNotSerialize), false) || typeof(Delegate).IsAssignableFrom(field.FieldType)) {
                    continue;
                }
                result.Add(field);
            }
        }
        fields = result.ToArray();
        FIELDS[type] = fields;
        return fields;
    }
}
