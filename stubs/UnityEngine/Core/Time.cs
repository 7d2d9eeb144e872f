// Stand-in for the Unity engine's Time, Input, Cursor, Application and Debug, written for this project.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static double s_Time, s_Unscaled;
        static readonly Stopwatch s_Real = Stopwatch.StartNew();

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Equals time in this stub, while Unity's fixedTime advances in steps of fixedDeltaTime.
        /// </summary>
        public static float fixedTime => (float)s_Time;
        public static double fixedTimeAsDouble => s_Time;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedUnscaledDeltaTime => unscaledDeltaTime;
        public static float fixedUnscaledTime => (float)s_Unscaled;
        /// <summary>
        /// No smoothing is applied here: it is simply deltaTime, unlike Unity's smoothed value.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// Never resets on a scene load here, so it always equals time.
        /// </summary>
        public static float timeSinceLevelLoad => (float)s_Time;
        public static int frameCount { get; private set; }
        public static int renderedFrameCount => frameCount;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)s_Real.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Real.Elapsed.TotalSeconds;
        public static bool inFixedTimeStep => Runtime.Phase == FramePhase.FixedUpdate;
        public static int captureFramerate { get; set; }

        internal static void BeginFrame(float seconds)
        {
            if (seconds < 0f) seconds = 0f;
            unscaledDeltaTime = seconds;
            // maximumDeltaTime is never applied in this stub, so one long frame passes straight
            // into deltaTime, while Unity caps deltaTime at that value.
            deltaTime = seconds * timeScale;
            // Overwrites fixedDeltaTime with the scaled frame delta every frame, so a value set by
            // game code lasts only until the next BeginFrame; in Unity, fixedDeltaTime is a
            // setting the engine does not change per frame.
            fixedDeltaTime = deltaTime;
            s_Time += deltaTime;
            s_Unscaled += seconds;
            frameCount++;
        }

        internal static void Reset()
        {
            s_Time = 0;
            s_Unscaled = 0;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Tapped = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_ReleaseNext = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool mousePresent => true;
        public static string inputString { get; private set; } = "";
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        public static int touchCount => 0;
        public static bool imeIsSelected => false;
        public static string compositionString => "";

        // ---- host side ----

        // The key is down for the next frame only, then released.
        public static void Press(KeyCode key)
        {
            s_Down.Add(key);
            s_Held.Add(key);
            s_Tapped.Add(key);
        }

        public static void Hold(KeyCode key)
        {
            if (s_Held.Add(key)) s_Down.Add(key);
            s_Tapped.Remove(key);
        }

        public static void Release(KeyCode key)
        {
            if (s_Held.Remove(key)) s_Up.Add(key);
            s_Tapped.Remove(key);
        }

        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetMouseScroll(Vector2 delta) => mouseScrollDelta = delta;
        public static void SetInputString(string text) => inputString = text ?? "";

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            foreach (KeyCode k in s_Tapped)
                if (s_Held.Remove(k)) s_Up.Add(k);
            s_Tapped.Clear();
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }

        internal static void Reset()
        {
            s_Held.Clear();
            s_Down.Clear();
            s_Up.Clear();
            s_Tapped.Clear();
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }

        // ---- game side ----

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetKey(string name) => GetKey(KeyFromName(name));
        public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
        public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));

        public static bool GetMouseButton(int button) => GetKey(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => GetKeyUp(MouseKey(button));

        static KeyCode MouseKey(int button) => button >= 0 && button <= 6 ? KeyCode.Mouse0 + button : KeyCode.None;

        // Unity's key names: "a", "1", "space", "left shift", "[1]" (keypad), "up", "f1", "mouse 0".
        static KeyCode KeyFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return KeyCode.None;
            string n = name.Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            if (n.StartsWith("mouse ") && int.TryParse(n.Substring(6), out int b)) return MouseKey(b);
            switch (n)
            {
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "enter": return KeyCode.Return;
                case "esc": return KeyCode.Escape;
                case ".": return KeyCode.Period;
                case ",": return KeyCode.Comma;
                case "-": return KeyCode.Minus;
                case "=": return KeyCode.Equals;
                case "/": return KeyCode.Slash;
                case "`": return KeyCode.BackQuote;
            }
            n = n.Replace(" ", "");
            if (n == "leftctrl") return KeyCode.LeftControl;
            if (n == "rightctrl") return KeyCode.RightControl;
            return Enum.TryParse(n, true, out KeyCode k) ? k : KeyCode.None;
        }

        /// <summary>
        /// Returns the raw value with no smoothing, while Unity's GetAxis eases toward the target
        /// using the axis sensitivity and gravity settings.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse ScrollWheel": return mouseScrollDelta.y;
                // An axis name not listed gives 0 here, whereas Unity throws an ArgumentException
                // for an axis that is not set up.
                default: return 0f;
            }
        }

        static float Axis(KeyCode plus, KeyCode plus2, KeyCode minus, KeyCode minus2) =>
            (GetKey(plus) || GetKey(plus2) ? 1f : 0f) - (GetKey(minus) || GetKey(minus2) ? 1f : 0f);

        public static bool GetButton(string buttonName) => AnyOf(buttonName, GetKey);
        public static bool GetButtonDown(string buttonName) => AnyOf(buttonName, GetKeyDown);
        public static bool GetButtonUp(string buttonName) => AnyOf(buttonName, GetKeyUp);

        static bool AnyOf(string button, Func<KeyCode, bool> test)
        {
            switch (button)
            {
                case "Fire1": return test(KeyCode.Mouse0) || test(KeyCode.LeftControl);
                case "Fire2": return test(KeyCode.Mouse1) || test(KeyCode.LeftAlt);
                case "Fire3": return test(KeyCode.Mouse2) || test(KeyCode.LeftShift);
                case "Jump": return test(KeyCode.Space);
                case "Submit": return test(KeyCode.Return) || test(KeyCode.KeypadEnter);
                case "Cancel": return test(KeyCode.Escape);
                // An unknown button name gives false here, whereas Unity throws an
                // ArgumentException for a button that is not set up.
                default: return false;
            }
        }

        public static void ResetInputAxes()
        {
            s_Held.Clear();
            s_Down.Clear();
            s_Up.Clear();
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        internal static void Reset()
        {
            visible = true;
            lockState = CursorLockMode.None;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string unityVersion => "6000.0.0";
        public static string productName => "Game";
        public static string companyName => "";
        public static string identifier => "";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        /// <summary>
        /// The process's current directory here, unlike Unity's per-user application data folder.
        /// </summary>
        public static string persistentDataPath => Environment.CurrentDirectory;
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isQuitting { get; private set; }

        public static void Quit() => Quit(0);

        /// <summary>
        /// Only sets isQuitting and raises quitting; the process keeps running and exitCode is
        /// ignored, while Unity shuts the player down.
        /// </summary>
        public static void Quit(int exitCode)
        {
            isQuitting = true;
            try { quitting?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Does nothing in this stub, while Unity hands the URL to the system to open.
        /// </summary>
        public static void OpenURL(string url) { }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    // Log lines go to standard output.
    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }

        static void Write(LogType type, string message, string stackTrace = "")
        {
            // Only the message goes to the console; the context object passed to the overloads
            // below is ignored.
            System.Console.WriteLine(message);
            try { Application.RaiseLog(message, stackTrace, type); }
            catch (Exception) { }
        }

        public static void Log(object message) => Write(LogType.Log, Text(message));
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message));
        public static void LogError(object message) => Write(LogType.Error, Text(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "null", exception?.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogAssertion(object message) => Write(LogType.Assert, Text(message));

        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message)); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message); }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }

        static string Text(object message) => message?.ToString() ?? "Null";
    }
}
