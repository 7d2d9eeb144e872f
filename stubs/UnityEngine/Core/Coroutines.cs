// Stand-in for the Unity engine's coroutines (Coroutine, yield instructions) and
// MonoBehaviour.Invoke, written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Until;
        public float waitTime { get; set; }
        /// <summary>
        /// The end time is fixed here at construction from unscaled time, so setting waitTime later
        /// does not change the wait, and Reset does nothing; in Unity the end time is taken from
        /// waitTime when the wait is first checked, and Reset restarts it.
        /// </summary>
        public WaitForSecondsRealtime(float time) { waitTime = time; m_Until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < m_Until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal FramePhase m_WaitPhase;
        internal int m_ReadyFrame;
        internal double m_ReadyTime;
        internal Coroutine m_WaitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator root, string methodName)
        {
            m_Owner = owner;
            m_Root = root;
            m_MethodName = methodName;
            m_Stack.Push(root);
        }

        internal void Finish()
        {
            m_Done = true;
            m_Stack.Clear();
        }

        internal bool IsReady(FramePhase phase)
        {
            if (m_WaitPhase != phase || Time.frameCount < m_ReadyFrame) return false;
            if (m_WaitFor != null) return m_WaitFor.m_Done;
            return Time.timeAsDouble + 1e-6 >= m_ReadyTime;
        }

        // Runs the routine until its next yield, following nested routines.
        internal void Advance()
        {
            while (!m_Done && m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Runtime.Report(e); Finish(); return; }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { m_Stack.Push(nested); continue; }
                Wait(yielded);
                return;
            }
            Finish();
        }

        void Wait(object yielded)
        {
            m_WaitFor = null;
            m_ReadyTime = 0;
            switch (yielded)
            {
                case WaitForFixedUpdate _: WaitFor(FramePhase.FixedCoroutines); break;
                case WaitForEndOfFrame _: WaitFor(FramePhase.EndOfFrame); break;
                case WaitForSeconds w:
                    WaitFor(FramePhase.Coroutines);
                    m_ReadyTime = Time.timeAsDouble + w.m_Seconds;
                    break;
                case Coroutine other:
                    WaitFor(FramePhase.Coroutines);
                    m_WaitFor = other;
                    break;
                default: WaitFor(FramePhase.Coroutines); break;
            }
        }

        // Ready in this frame's pass of that phase if it is still to come, else in the next frame's.
        void WaitFor(FramePhase phase)
        {
            m_WaitPhase = phase;
            FramePhase now = Runtime.Phase;
            if (now == FramePhase.Idle) m_ReadyFrame = Time.frameCount + 1;
            else if (phase == FramePhase.Coroutines) m_ReadyFrame = Time.frameCount + 1;   // yield null: the next frame
            else m_ReadyFrame = now < phase ? Time.frameCount : Time.frameCount + 1;
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_IsDestroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, methodName);
            (owner.m_Coroutines ??= new List<Coroutine>()).Add(co);
            s_All.Add(co);
            co.Advance();
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            if (owner.m_Coroutines == null) return;
            foreach (Coroutine co in owner.m_Coroutines.ToArray())
                if (!co.m_Done && match(co)) co.Finish();
            owner.m_Coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void Resume(FramePhase phase)
        {
            if (s_All.Count == 0) return;
            foreach (Coroutine co in s_All.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_IsDestroyed) { co.Finish(); continue; }
                if (co.IsReady(phase)) co.Advance();
            }
            // A routine waiting on another that finished in this pass goes on at once.
            for (bool again = true; again;)
            {
                again = false;
                foreach (Coroutine co in s_All.ToArray())
                    if (!co.m_Done && co.m_WaitFor != null && co.m_WaitFor.m_Done && !co.m_Owner.m_IsDestroyed && co.IsReady(phase))
                    {
                        co.Advance();
                        again = true;
                    }
            }
        }

        internal static void Compact()
        {
            s_All.RemoveAll(c => c.m_Done);
        }

        internal static void Clear()
        {
            foreach (Coroutine co in s_All) co.Finish();
            s_All.Clear();
        }
    }

    internal static class Invokes
    {
        sealed class Entry
        {
            internal MonoBehaviour Owner;
            internal string Name;
            internal MethodInfo Method;
            internal double Time;
            internal int ReadyFrame;
            internal float Repeat;
            internal bool Cancelled;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string name, float delay, float repeat)
        {
            MethodInfo m = Runtime.FindMethod(owner.GetType(), name, null);
            if (m == null || m.GetParameters().Length != 0)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called.");
                return;
            }
            int frame = Runtime.Phase == FramePhase.Idle || Runtime.Phase >= FramePhase.Coroutines ? UnityEngine.Time.frameCount + 1 : UnityEngine.Time.frameCount;
            s_Entries.Add(new Entry { Owner = owner, Name = name, Method = m, Time = UnityEngine.Time.timeAsDouble + Math.Max(0f, delay), ReadyFrame = frame, Repeat = repeat });
        }

        internal static void Cancel(MonoBehaviour owner, string name)
        {
            foreach (Entry e in s_Entries)
                if (ReferenceEquals(e.Owner, owner) && (name == null || e.Name == name)) e.Cancelled = true;
        }

        internal static bool IsInvoking(MonoBehaviour owner, string name)
        {
            foreach (Entry e in s_Entries)
                if (!e.Cancelled && ReferenceEquals(e.Owner, owner) && (name == null || e.Name == name)) return true;
            return false;
        }

        internal static void Run()
        {
            if (s_Entries.Count == 0) return;
            double now = UnityEngine.Time.timeAsDouble + 1e-6;
            foreach (Entry e in s_Entries.ToArray())
            {
                if (e.Cancelled || e.Owner.m_IsDestroyed) { e.Cancelled = true; continue; }
                if (e.Time > now || UnityEngine.Time.frameCount < e.ReadyFrame) continue;
                if (e.Repeat > 0f) e.Time += e.Repeat;
                else e.Cancelled = true;
                if (e.Owner.gameObject.activeInHierarchy) Runtime.Send(e.Owner, e.Method);
            }
            s_Entries.RemoveAll(e => e.Cancelled);
        }

        internal static void Clear() => s_Entries.Clear();
    }
}
