// Stand-in for the Unity engine's Object base class (identity, destroyed-is-null, Instantiate,
// Destroy, Find), written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int s_NextInstanceID;
        int m_InstanceID;
        string m_ObjectName;
        internal bool m_IsDestroyed;
        internal bool m_DestroyPending;
        internal bool m_KeepAlive;

        public Object() { m_InstanceID = ++s_NextInstanceID; }

        public string name { get => GetObjectName(); set => SetObjectName(value); }
        public HideFlags hideFlags { get; set; }

        internal virtual string GetObjectName() => m_ObjectName ?? "";
        internal virtual void SetObjectName(string value) { m_ObjectName = value; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return m_IsDestroyed;
            return false;
        }

        public override string ToString() => m_IsDestroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ((object)o) == null || o.m_IsDestroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        // Clones this object when it is not part of a scene hierarchy (assets such as meshes,
        // materials, scriptable objects): a member-wise copy with lists and arrays copied.
        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextInstanceID;
            copy.m_IsDestroyed = false;
            copy.m_DestroyPending = false;
            Cloner.DeepCopyCollections(copy);
            copy.m_ObjectName = GetObjectName() + "(Clone)";
            return copy;
        }

        // ---- Instantiate ----

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, true, position, rotation);

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Runtime.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => Runtime.DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so assets are always destroyed;
        /// Unity refuses to destroy an asset with DestroyImmediate unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Runtime.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_KeepAlive = true;
            else target.m_KeepAlive = true;
        }

        // ---- Find ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => ToArray<T>(Runtime.FindObjects(typeof(T), false));
        /// <summary>
        /// The sort mode is ignored in every overload, so results always come in registration
        /// order; Unity sorts the results by instance ID when FindObjectsSortMode.InstanceID is
        /// passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => ToArray<T>(Runtime.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include));
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => Runtime.FindObjects(type, false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Runtime.FindObjects(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => ToArray<T>(Runtime.FindObjects(typeof(T), false));
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => ToArray<T>(Runtime.FindObjects(typeof(T), includeInactive));
        public static Object[] FindObjectsOfType(Type type) => Runtime.FindObjects(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Runtime.FindObjects(type, includeInactive).ToArray();

        public static T FindObjectOfType<T>() where T : Object => (T)Runtime.FindFirst(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Runtime.FindFirst(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => Runtime.FindFirst(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => Runtime.FindFirst(type, includeInactive);
        public static T FindFirstObjectByType<T>() where T : Object => (T)Runtime.FindFirst(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)Runtime.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => (T)Runtime.FindFirst(typeof(T), false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)Runtime.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);

        static T[] ToArray<T>(List<Object> found) where T : Object
        {
            var result = new T[found.Count];
            for (int i = 0; i < found.Count; i++) result[i] = (T)found[i];
            return result;
        }
    }

    // Stand-in for the Unity engine's Resources lookups over the loaded objects.
    public static class Resources
    {
        /// <summary>
        /// Only the scene objects and components that Runtime.FindObjects walks are returned here.
        /// Unity's FindObjectsOfTypeAll also returns loaded assets, prefabs and objects hidden by
        /// their flags.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type, true);
        /// <summary>
        /// Both Load overloads always return null and ignore the path. Unity loads the asset stored
        /// at that path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        /// <summary>
        /// This is a no-op that returns nothing. Unity starts unloading unreferenced assets and
        /// returns an AsyncOperation that tracks the work.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }
}
