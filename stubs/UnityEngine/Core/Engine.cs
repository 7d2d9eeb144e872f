// Host entry points of the Unity engine stand-in (the real engine runs its own loop): one frame,
// and a full reset between runs. Written for this project.
using System;

namespace UnityEngine
{
    public static partial class Engine
    {
        // Raised by Reset after every object is gone, so other stand-ins can clear their statics.
        public static event Action Resetting;

        // Raised once per frame after FixedUpdate (where the physics step would run).
        internal static event Action PhysicsStep;

        // Runs one frame of `seconds` game time: Start, FixedUpdate, Update, coroutines,
        // Invoke, LateUpdate, OnGUI, end-of-frame coroutines, then pending destroys.
        public static void Step(float seconds)
        {
            if (Runtime.Phase != FramePhase.Idle) throw new InvalidOperationException("Engine.Step called inside a frame");
            Time.BeginFrame(seconds);
            try { Runtime.RunFrame(); }
            finally
            {
                Runtime.Phase = FramePhase.Idle;
                Input.EndFrame();
            }
        }

        // Runs frames of `step` seconds until `seconds` of game time have passed.
        public static void Run(float seconds, float step = 0.02f)
        {
            if (step <= 0f) step = 0.02f;
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / step - 1e-4));
            for (int i = 0; i < frames; i++) Step(step);
        }

        // Destroys every object (OnDisable/OnDestroy run), resets Time, Input and Cursor,
        // then raises Resetting.
        public static void Reset()
        {
            Runtime.DestroyAll();
            Time.Reset();
            Input.Reset();
            Cursor.Reset();
            Random.InitState(0);
            Action handlers = Resetting;
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { ((Action)handler)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RaisePhysicsStep()
        {
            try { PhysicsStep?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
