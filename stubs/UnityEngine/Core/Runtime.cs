// Stand-in for the Unity engine's object registry and lifecycle messages (Awake, OnEnable, Start,
// Update, OnDisable, OnDestroy), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The lifecycle messages a component type declares, found by name at any visibility.
    internal sealed class MessageSet
    {
        internal MethodInfo Awake, OnEnable, OnDisable, OnDestroy, Start, Update, FixedUpdate, LateUpdate, OnGUI;
        internal int Order;
        internal bool Ticks;
    }

    internal static class Runtime
    {
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<Component> s_Ticking = new List<Component>();
        static readonly List<Component> s_StartQueue = new List<Component>();
        static readonly List<(Object obj, double time)> s_PendingDestroy = new List<(Object, double)>();
        static readonly Dictionary<Type, MessageSet> s_Messages = new Dictionary<Type, MessageSet>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Named = new Dictionary<(Type, string), MethodInfo>();
        static bool s_TickingDirty;
        static int s_DeadObjects;

        // ---- registry ----

        internal static void RegisterGameObject(GameObject go) => s_Objects.Add(go);

        internal static IEnumerable<GameObject> LiveObjects()
        {
            for (int i = 0; i < s_Objects.Count; i++)
                if (!s_Objects[i].m_IsDestroyed) yield return s_Objects[i];
        }

        internal static List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in s_Objects)
                if (!go.m_IsDestroyed && (object)go.transform.m_Parent == null) roots.Add(go);
            return roots;
        }

        internal static int RootIndex(Transform t) => Roots().IndexOf(t.gameObject);

        internal static Component CreateComponent(Type type, GameObject owner)
        {
            GameObject previous = Component.s_Constructing;
            Component.s_Constructing = owner;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally { Component.s_Constructing = previous; }
            c.m_Messages = MessagesOf(type);
            if (c.m_Messages.Ticks) { s_Ticking.Add(c); s_TickingDirty = true; }
            return c;
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            bool wantObjects = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in s_Objects)
            {
                if (go.m_IsDestroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (wantObjects) found.Add(go);
                foreach (Component c in go.m_Components)
                    if (!c.m_IsDestroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found;
        }

        internal static Object FindFirst(Type type, bool includeInactive)
        {
            List<Object> found = FindObjects(type, includeInactive);
            return found.Count > 0 ? found[0] : null;
        }

        // ---- messages ----

        internal static MessageSet MessagesOf(Type type)
        {
            if (s_Messages.TryGetValue(type, out MessageSet set)) return set;
            set = new MessageSet
            {
                Awake = Message(type, "Awake"),
                OnEnable = Message(type, "OnEnable"),
                OnDisable = Message(type, "OnDisable"),
                OnDestroy = Message(type, "OnDestroy"),
                Start = Message(type, "Start"),
                Update = Message(type, "Update"),
                FixedUpdate = Message(type, "FixedUpdate"),
                LateUpdate = Message(type, "LateUpdate"),
                OnGUI = Message(type, "OnGUI"),
            };
            set.Ticks = set.Start != null || set.Update != null || set.FixedUpdate != null || set.LateUpdate != null || set.OnGUI != null;
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            set.Order = order?.order ?? 0;
            s_Messages[type] = set;
            return set;
        }

        // The most derived parameterless method of that name, below the engine's own base classes.
        static MethodInfo Message(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component)) return null;
                MethodInfo m = t.GetMethod(name, AnyInstance, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name, object argument)
        {
            if (s_Named.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(AnyInstance))
                    if (m.Name == name && m.GetParameters().Length <= 1) { found = m; if (m.GetParameters().Length == 0) break; }
            s_Named[(type, name)] = found;
            return found;
        }

        internal static object Send(Object target, MethodInfo method)
        {
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            catch (Exception e) { Report(e); }
            return null;
        }

        internal static bool SendByName(Component target, string name, object value)
        {
            MethodInfo m = FindMethod(target.GetType(), name, value);
            if (m == null) return false;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { value }); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            catch (Exception e) { Report(e); }
            return true;
        }

        internal static void Report(Exception e) => Debug.LogException(e);

        // ---- activation ----

        // Awake (once) and OnEnable for a component of an object active in the hierarchy.
        internal static void Activate(Component c)
        {
            if (c.m_IsDestroyed) return;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                if (c.m_Messages.Ticks && !c.m_InStartQueue) { c.m_InStartQueue = true; s_StartQueue.Add(c); }
                Send(c, c.m_Messages.Awake);
                if (c.m_IsDestroyed || !c.gameObject.activeInHierarchy) return;
            }
            if (!c.m_EnableCalled && c.IsEnabledSelf)
            {
                c.m_EnableCalled = true;
                Send(c, c.m_Messages.OnEnable);
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!c.m_EnableCalled) return;
            c.m_EnableCalled = false;
            Send(c, c.m_Messages.OnDisable);
        }

        internal static void ActivateHierarchy(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                Activate(c);
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
                if (child.gameObject.activeSelf && go.activeInHierarchy) ActivateHierarchy(child.gameObject);
        }

        internal static void DeactivateHierarchy(GameObject go)
        {
            foreach (Transform child in go.transform.m_Children.ToArray())
                if (child.gameObject.activeSelf) DeactivateHierarchy(child.gameObject);
            foreach (Component c in go.m_Components.ToArray())
            {
                Deactivate(c);
                if (c is MonoBehaviour mb) Coroutines.Stop(mb, _ => true);
            }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyPending && delay <= 0f)
            {
                for (int i = 0; i < s_PendingDestroy.Count; i++)
                    if (ReferenceEquals(s_PendingDestroy[i].obj, obj)) s_PendingDestroy[i] = (obj, Time.timeAsDouble);
                return;
            }
            obj.m_DestroyPending = true;
            s_PendingDestroy.Add((obj, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        internal static void RunPendingDestroys()
        {
            double now = Time.timeAsDouble + 1e-6;
            // OnDestroy may destroy more objects; those go in the same frame (a few passes at most).
            for (int pass = 0; pass < 8 && s_PendingDestroy.Count > 0; pass++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_PendingDestroy.Count; i++)
                    if (s_PendingDestroy[i].time <= now) due.Add(s_PendingDestroy[i].obj);
                if (due.Count == 0) return;
                s_PendingDestroy.RemoveAll(p => p.time <= now);
                foreach (Object obj in due) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_IsDestroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    Debug.LogError("Destroying the Transform of " + t.name + " is not permitted; destroy the GameObject instead.");
                    break;
                case Component c: DestroyComponent(c); break;
                default:
                    MessageSet m = MessagesOf(obj.GetType());
                    Send(obj, m.OnDisable);
                    Send(obj, m.OnDestroy);
                    obj.m_IsDestroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            Deactivate(c);
            if (c.m_Awoken) Send(c, c.m_Messages.OnDestroy);
            MarkDestroyed(c);
            c.gameObject?.RemoveComponent(c);
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.activeInHierarchy) DeactivateHierarchy(go);
            SendDestroy(go);
            go.transform.AttachTo(null);
            MarkDestroyed(go);
        }

        static void SendDestroy(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c.m_Awoken && !c.m_IsDestroyed) Send(c, c.m_Messages.OnDestroy);
            foreach (Transform child in go.transform.m_Children.ToArray()) SendDestroy(child.gameObject);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.m_IsDestroyed = true;
            s_DeadObjects++;
            foreach (Component c in go.m_Components) MarkDestroyed(c);
            foreach (Transform child in go.transform.m_Children) MarkDestroyed(child.gameObject);
        }

        static void MarkDestroyed(Component c)
        {
            c.m_IsDestroyed = true;
            if (c is MonoBehaviour mb)
            {
                Coroutines.Stop(mb, _ => true);
                Invokes.Cancel(mb, null);
            }
        }

        // ---- frame ----

        internal static FramePhase Phase = FramePhase.Idle;

        internal static void RunFrame()
        {
            Phase = FramePhase.Start;
            RunStarts();
            Component[] ticking = TickingSnapshot();

            // FixedUpdate, the physics step and the fixed-update coroutines each run exactly once
            // per RunFrame. Unity runs them zero or more times per frame, depending on how much
            // time has passed compared with the fixed timestep.
            Phase = FramePhase.FixedUpdate;
            foreach (Component c in ticking)
                if (c.m_Messages.FixedUpdate != null && CanTick(c)) Send(c, c.m_Messages.FixedUpdate);
            Engine.RaisePhysicsStep();
            Phase = FramePhase.FixedCoroutines;
            Coroutines.Resume(FramePhase.FixedCoroutines);

            Phase = FramePhase.Update;
            foreach (Component c in ticking)
                if (c.m_Messages.Update != null && CanTick(c)) Send(c, c.m_Messages.Update);
            Phase = FramePhase.Coroutines;
            Coroutines.Resume(FramePhase.Coroutines);
            Invokes.Run();

            Phase = FramePhase.LateUpdate;
            foreach (Component c in ticking)
                if (c.m_Messages.LateUpdate != null && CanTick(c)) Send(c, c.m_Messages.LateUpdate);
            // OnGUI is sent once per frame with no event attached. Unity calls OnGUI several times
            // per frame, once for each GUI event such as layout, repaint or input.
            foreach (Component c in ticking)
                if (c.m_Messages.OnGUI != null && CanTick(c)) Send(c, c.m_Messages.OnGUI);

            Phase = FramePhase.EndOfFrame;
            Coroutines.Resume(FramePhase.EndOfFrame);

            Phase = FramePhase.Destroy;
            RunPendingDestroys();
            Compact();
            Phase = FramePhase.Idle;
        }

        static bool CanTick(Component c) => c.m_Started && !c.m_IsDestroyed && c.IsEnabledSelf && c.gameObject.activeInHierarchy;

        static void RunStarts()
        {
            if (s_StartQueue.Count == 0) return;
            Component[] queue = s_StartQueue.ToArray();
            Array.Sort(queue, CompareOrder);
            foreach (Component c in queue)
            {
                if (c.m_IsDestroyed) { c.m_InStartQueue = false; continue; }
                if (!c.IsEnabledSelf || !c.gameObject.activeInHierarchy) continue;
                c.m_Started = true;
                c.m_InStartQueue = false;
                object result = Send(c, c.m_Messages.Start);
                if (result is IEnumerator routine && c is MonoBehaviour mb && !mb.m_IsDestroyed && mb.gameObject.activeInHierarchy)
                    Coroutines.Start(mb, routine, "Start");
            }
            s_StartQueue.RemoveAll(c => !c.m_InStartQueue);
        }

        static int CompareOrder(Component a, Component b)
        {
            int d = a.m_Messages.Order.CompareTo(b.m_Messages.Order);
            return d != 0 ? d : a.GetInstanceID().CompareTo(b.GetInstanceID());
        }

        static Component[] TickingSnapshot()
        {
            if (s_TickingDirty)
            {
                s_Ticking.RemoveAll(c => c.m_IsDestroyed);
                s_Ticking.Sort(CompareOrder);
                s_TickingDirty = false;
            }
            return s_Ticking.ToArray();
        }

        static void Compact()
        {
            if (s_DeadObjects > 0)
            {
                s_Objects.RemoveAll(go => go.m_IsDestroyed);
                s_DeadObjects = 0;
                s_TickingDirty = true;
            }
            Coroutines.Compact();
        }

        // Destroys every object (OnDisable/OnDestroy run) and clears all queues.
        internal static void DestroyAll()
        {
            s_PendingDestroy.Clear();
            foreach (GameObject go in Roots()) DestroyNow(go);
            foreach (GameObject go in s_Objects.ToArray()) DestroyNow(go);
            s_Objects.Clear();
            s_Ticking.Clear();
            s_StartQueue.Clear();
            s_DeadObjects = 0;
            s_TickingDirty = false;
            Coroutines.Clear();
            Invokes.Clear();
            Phase = FramePhase.Idle;
        }
    }

    internal enum FramePhase { Idle, Start, FixedUpdate, FixedCoroutines, Update, Coroutines, LateUpdate, EndOfFrame, Destroy }
}
