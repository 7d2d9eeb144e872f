// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour (coroutines, Invoke),
// written for this project.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;

        readonly GameObject m_GameObjectOwner;
        internal bool m_Awoken;
        internal bool m_EnableCalled;
        internal bool m_Started;
        internal bool m_InStartQueue;
        internal MessageSet m_Messages;

        public Component()
        {
            m_GameObjectOwner = s_Constructing;
            s_Constructing = null;
        }

        public GameObject gameObject => m_GameObjectOwner;
        public Transform transform => m_GameObjectOwner?.transform;

        public string tag
        {
            get => m_GameObjectOwner?.tag;
            set { if ((object)m_GameObjectOwner != null) m_GameObjectOwner.tag = value; }
        }

        public bool CompareTag(string tag) => m_GameObjectOwner != null && m_GameObjectOwner.CompareTag(tag);

        internal override string GetObjectName() => (object)m_GameObjectOwner != null ? m_GameObjectOwner.name : base.GetObjectName();

        internal override void SetObjectName(string value)
        {
            if ((object)m_GameObjectOwner != null) m_GameObjectOwner.name = value;
            else base.SetObjectName(value);
        }

        public Component GetComponent(Type type) => m_GameObjectOwner.GetComponent(type);
        public T GetComponent<T>() => m_GameObjectOwner.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObjectOwner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObjectOwner.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObjectOwner.TryGetComponent(type, out component);
        public Component[] GetComponents(Type type) => m_GameObjectOwner.GetComponents(type);
        public T[] GetComponents<T>() => m_GameObjectOwner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObjectOwner.GetComponents(results);
        public void GetComponents(Type type, List<Component> results) => m_GameObjectOwner.GetComponents(type, results);
        public Component GetComponentInChildren(Type t) => m_GameObjectOwner.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_GameObjectOwner.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => m_GameObjectOwner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObjectOwner.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t) => m_GameObjectOwner.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObjectOwner.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObjectOwner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObjectOwner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObjectOwner.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObjectOwner.GetComponentsInChildren(includeInactive, result);
        public Component GetComponentInParent(Type t) => m_GameObjectOwner.GetComponentInParent(t);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_GameObjectOwner.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObjectOwner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObjectOwner.GetComponentInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type t) => m_GameObjectOwner.GetComponentsInParent(t);
        public Component[] GetComponentsInParent(Type t, bool includeInactive) => m_GameObjectOwner.GetComponentsInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObjectOwner.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObjectOwner.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObjectOwner.GetComponentsInParent(includeInactive, results);

        public void SendMessage(string methodName) => m_GameObjectOwner.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObjectOwner.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObjectOwner.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObjectOwner.SendMessage(methodName, options);
        public void BroadcastMessage(string methodName) => m_GameObjectOwner.BroadcastMessage(methodName);
        public void BroadcastMessage(string methodName, object parameter) => m_GameObjectOwner.BroadcastMessage(methodName, parameter);
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) => m_GameObjectOwner.BroadcastMessage(methodName, parameter, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_GameObjectOwner.SendMessageUpwards(methodName, value, options);

        // Whether the frame loop should treat this component as switched on.
        internal virtual bool IsEnabledSelf => true;
    }

    public class Behaviour : Component
    {
        bool m_BehaviourEnabled = true;

        public bool enabled
        {
            get => m_BehaviourEnabled;
            set
            {
                if (m_BehaviourEnabled == value) return;
                m_BehaviourEnabled = value;
                if (m_IsDestroyed || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Runtime.Activate(this);
                else Runtime.Deactivate(this);
            }
        }

        public bool isActiveAndEnabled => m_BehaviourEnabled && !m_IsDestroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override bool IsEnabledSelf => m_BehaviourEnabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_Coroutines;

        public bool useGUILayout { get; set; } = true;
        /// <summary>
        /// useGUILayout and runInEditMode only store their values in this stub; unlike Unity, where
        /// they turn off the OnGUI layout pass and let the script run in the Editor outside Play
        /// mode, nothing here reads them.
        /// </summary>
        public bool runInEditMode { get; set; }

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine, null);

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Runtime.FindMethod(GetType(), methodName, value);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var routine = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }) as IEnumerator;
            return routine == null ? null : Coroutines.Start(this, routine, methodName);
        }

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, c => c.m_Root == routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Finish(); }
        public void StopCoroutine(string methodName) => Coroutines.Stop(this, c => c.m_MethodName == methodName);
        public void StopAllCoroutines() => Coroutines.Stop(this, c => true);

        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Invokes.Add(this, methodName, time, repeatRate);
        public void CancelInvoke() => Invokes.Cancel(this, null);
        public void CancelInvoke(string methodName) => Invokes.Cancel(this, methodName);
        public bool IsInvoking() => Invokes.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Invokes.IsInvoking(this, methodName);
    }
}
