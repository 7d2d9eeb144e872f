// Stand-in for the Unity engine's GameObject (components, hierarchy activation, lookups),
// written for this project.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        Transform m_Transform;
        bool m_ActiveSelf = true;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            base.SetObjectName(name);
            Type transformType = typeof(Transform);
            if (components != null)
                foreach (Type t in components)
                    if (t != null && typeof(Transform).IsAssignableFrom(t)) transformType = t;
            CreateTransform(transformType);
            Runtime.RegisterGameObject(this);
            if (components == null) return;
            foreach (Type t in components)
                if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Used by Instantiate: an object with only its transform, not yet registered for lifecycle.
        internal GameObject(string name, Type transformType, bool activeSelf)
        {
            base.SetObjectName(name);
            m_ActiveSelf = activeSelf;
            CreateTransform(transformType ?? typeof(Transform));
            Runtime.RegisterGameObject(this);
        }

        void CreateTransform(Type transformType)
        {
            m_Transform = (Transform)Runtime.CreateComponent(transformType, this);
            m_Components.Add(m_Transform);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted as a layer here, whereas Unity reports an error for a value outside
        /// 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is stored as the tag, and null becomes "Untagged"; Unity instead rejects a
        /// tag that is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        /// <summary>
        /// CompareTag only compares strings here, so a tag that is not defined simply gives false;
        /// Unity reports an error for such a tag.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool isStatic { get; set; }
        /// <summary>
        /// scene always returns the active scene in this stub, unlike Unity, which gives the scene
        /// the object belongs to.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_IsDestroyed) return false;
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_IsDestroyed || m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Runtime.ActivateHierarchy(this);
            else if (was && !now) Runtime.DeactivateHierarchy(this);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (m_IsDestroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject " + name);
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            // DisallowMultipleComponent is never checked here, so a second copy is always added;
            // Unity refuses to add it.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            Component c = Runtime.CreateComponent(componentType, this);
            m_Components.Add(c);
            if (activeInHierarchy) Runtime.Activate(c);
            return c;
        }

        // A RectTransform (or other Transform kind) takes the place of the plain Transform.
        Component ReplaceTransform(Type transformType)
        {
            if (m_Transform.GetType() == transformType) return null;
            Transform old = m_Transform;
            var t = (Transform)Runtime.CreateComponent(transformType, this);
            t.CopyHierarchyFrom(old);
            old.m_IsDestroyed = true;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            if (activeInHierarchy) Runtime.Activate(t);
            return t;
        }

        internal void RemoveComponent(Component c) => m_Components.Remove(c);

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            Component c = GetComponent(typeof(T));
            return (object)c == null ? default : (T)(object)c;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    if (t.Name == type || t.FullName == type) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return (object)component != null;
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            Collect(type, list);
            return list.ToArray();
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (c is T t) results.Add(t);
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            Collect(type, results);
        }

        void Collect(Type type, List<Component> into)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) into.Add(c);
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            if ((object)c != null) return c;
            foreach (Transform child in m_Transform.m_Children)
            {
                if (!includeInactive && !child.gameObject.m_ActiveSelf) continue;
                c = child.gameObject.GetComponentInChildren(type, includeInactive);
                if ((object)c != null) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Component c = GetComponentInChildren(typeof(T), includeInactive);
            return (object)c == null ? default : (T)(object)c;
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(type, includeInactive, list);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            var list = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, list);
            foreach (Component c in list) results.Add((T)(object)c);
        }

        void CollectInChildren(Type type, bool includeInactive, List<Component> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            Collect(type, into);
            foreach (Transform child in m_Transform.m_Children)
            {
                if (!includeInactive && !child.gameObject.m_ActiveSelf) continue;
                child.gameObject.CollectInChildren(type, includeInactive, into);
            }
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if ((object)c != null) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(typeof(T), includeInactive);
            return (object)c == null ? default : (T)(object)c;
        }

        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy) t.gameObject.Collect(type, list);
            return list.ToArray();
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInParent(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (Component c in GetComponentsInParent(typeof(T), includeInactive)) results.Add((T)(object)c);
        }

        // ---- messages ----

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour && !c.m_IsDestroyed) received |= Runtime.SendByName(c, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);

        /// <summary>
        /// options is ignored in this stub, so no error is logged when nothing receives the
        /// message; Unity logs one under RequireReceiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            foreach (MonoBehaviour c in GetComponentsInChildren<MonoBehaviour>())
                Runtime.SendByName(c, methodName, parameter);
        }

        /// <summary>
        /// options is ignored and receivers are not counted here, so a missing receiver logs
        /// nothing; Unity logs an error under RequireReceiver.
        /// </summary>
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                foreach (Component c in t.gameObject.m_Components.ToArray())
                    if (c is MonoBehaviour) Runtime.SendByName(c, methodName, value);
        }

        // ---- static lookups ----

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in Runtime.LiveObjects())
                {
                    if (!go.activeInHierarchy || (object)go.m_Transform.m_Parent != null || go.name != first) continue;
                    if (slash < 0) return go;
                    Transform t = go.m_Transform.Find(path.Substring(slash + 1));
                    if ((object)t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (GameObject go in Runtime.LiveObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// A tag that is not defined just gives null here, unlike Unity, which throws for an
        /// undefined tag in the tag lookups.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Runtime.LiveObjects())
                if (go.m_Tag == tag && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (GameObject go in Runtime.LiveObjects())
                if (go.m_Tag == tag && go.activeInHierarchy) list.Add(go);
            return list.ToArray();
        }
    }
}
