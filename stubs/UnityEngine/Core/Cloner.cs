// Stand-in for the Unity engine's Instantiate: clones a whole hierarchy with its serialized
// fields, re-pointing references inside the clone. Written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_ComponentFields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> s_DataFields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_StructNeedsCopy = new Dictionary<Type, bool>();
        static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if ((object)original == null || original.m_IsDestroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            if ((object)parent != null && parent.m_IsDestroyed) parent = null;
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)source == null)
            {
                Object copy = original.CloneAsset();
                Runtime.Send(copy, Runtime.MessagesOf(copy.GetType()).Awake);
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject clone = CloneTree(source, map, pairs);
            clone.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyComponent(from, to, map);
            Place(clone.transform, source.transform, parent, worldStays, hasPose, position, rotation);
            if (clone.activeInHierarchy) Runtime.ActivateHierarchy(clone);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            Transform srcT = src.transform;
            var go = new GameObject(src.name, srcT.GetType(), src.activeSelf);
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.isStatic = src.isStatic;
            map[src] = go;
            Transform t = go.transform;
            t.m_LocalPosition = srcT.m_LocalPosition;
            t.m_LocalRotation = srcT.m_LocalRotation;
            t.m_LocalScale = srcT.m_LocalScale;
            map[srcT] = t;
            pairs.Add((srcT, t));
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_IsDestroyed) continue;
                Component copy = Runtime.CreateComponent(c.GetType(), go);
                go.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in srcT.m_Children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map, pairs);
                childCopy.transform.AttachTo(t);
            }
            return go;
        }

        static void Place(Transform t, Transform src, Transform parent, bool worldStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            t.AttachTo(parent);
            if (hasPose)
            {
                t.position = position;
                t.rotation = rotation;
            }
            else if ((object)parent == null || worldStays)
            {
                t.position = src.position;
                t.rotation = src.rotation;
                if ((object)parent != null) t.localScale = Vector3.Scale(src.lossyScale, Inverse(parent.lossyScale));
            }
        }

        static Vector3 Inverse(Vector3 s) => new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);

        static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
            foreach (FieldInfo f in ComponentFields(from.GetType()))
                CopyField(f, from, to, map);
        }

        static void CopyField(FieldInfo f, object from, object to, Dictionary<object, object> map)
        {
            object value = f.GetValue(from);
            if (TryCopy(value, map, out object copy)) f.SetValue(to, copy);
        }

        // Fields a clone takes from its source: for the engine's own components every field (their state
        // is the engine's serialized data); for scripts, public and [SerializeField] ones (Unity's rule).
        static FieldInfo[] ComponentFields(Type type)
        {
            if (s_ComponentFields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
            {
                bool engineType = t.Assembly == s_EngineAssembly;
                foreach (FieldInfo f in t.GetFields(Declared))
                    if (engineType ? IsCopiedEngineField(f) : IsSerialized(f)) list.Add(f);
            }
            return s_ComponentFields[type] = list.ToArray();
        }

        static bool IsEngineBase(Type t) =>
            t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Transform) || t == typeof(Object);

#pragma warning disable SYSLIB0050 // [NonSerialized] is how Unity marks fields it does not copy
        static bool IsCopiedEngineField(FieldInfo f) => !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsLiteral;

        static bool IsSerialized(FieldInfo f) =>
            !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsLiteral &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false));
#pragma warning restore SYSLIB0050

        // Copies a serialized value: engine objects inside the clone become their clones, others stay;
        // arrays, lists, [Serializable] classes and structs holding them are copied deep. Other
        // reference types (dictionaries, delegates, plain classes) are not serialized: false.
        static bool TryCopy(object value, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            // A null field stays null here, whereas Unity's serializer replaces a null field of a
            // [Serializable] class type with a new instance when cloning.
            if (value == null) return true;
            if (value is Object uo)
            {
                if (map.TryGetValue(uo, out object mapped)) copy = mapped;
                return true;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal) return true;
            if (type.IsValueType)
            {
                if (StructNeedsCopy(type)) copy = CopyData(value, type, map);
                return true;
            }
            // Through the map, an object met twice becomes one shared copy. Unity keeps shared
            // references and cycles only for [SerializeReference] fields; for a plain serialized
            // class referenced from two fields, it makes two separate instances.
            if (map.TryGetValue(value, out object seen)) { copy = seen; return true; }
            if (value is Array array)
            {
                Array result = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = result;
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), map, out object item)) result.SetValue(item, i);
                copy = result;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var result = (IList)Activator.CreateInstance(type);
                map[value] = result;
                foreach (object item in (IList)value)
                    result.Add(TryCopy(item, map, out object itemCopy) ? itemCopy : null);
                copy = result;
                return true;
            }
            if (IsSerializableClass(type))
            {
                copy = CopyData(value, type, map);
                return true;
            }
            return false;
        }

        static bool IsSerializableClass(Type type) =>
            type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type) &&
            !(type.Namespace ?? "").StartsWith("System");

        static object CopyData(object value, Type type, Dictionary<object, object> map)
        {
            object result;
            if (type.IsValueType) result = value;   // already a boxed copy (FieldInfo.GetValue boxes anew)
            else
            {
                result = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                map[value] = result;
            }
            foreach (FieldInfo f in DataFields(type)) CopyField(f, value, result, map);
            return result;
        }

        static FieldInfo[] DataFields(Type type)
        {
            if (s_DataFields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Declared))
                    if (IsSerialized(f)) list.Add(f);
            return s_DataFields[type] = list.ToArray();
        }

        static bool StructNeedsCopy(Type type)
        {
            if (s_StructNeedsCopy.TryGetValue(type, out bool needs)) return needs;
            s_StructNeedsCopy[type] = false;   // guards recursion
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) continue;
                if (ft.IsValueType ? StructNeedsCopy(ft) : true) { needs = true; break; }
            }
            return s_StructNeedsCopy[type] = needs;
        }

        // For Instantiate of a non-hierarchy object (mesh, material, scriptable object): the member-wise
        // copy gets its own arrays, lists and serializable data.
        internal static void DeepCopyCollections(Object copy)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsLiteral) continue;
                    object value = f.GetValue(copy);
                    if (value == null || value is Object || value is string) continue;
                    if (value is Array || value is IList || IsSerializableClass(value.GetType()))
                        if (TryCopy(value, map, out object deep)) f.SetValue(copy, deep);
                }
        }
    }
}
