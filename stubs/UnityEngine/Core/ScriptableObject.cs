// Stand-in for the Unity engine's ScriptableObject and SceneManagement, written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            MessageSet m = Runtime.MessagesOf(type);
            Runtime.Send(so, m.Awake);
            Runtime.Send(so, m.OnEnable);
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in SafeTypes(asm))
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            return null;
        }

        static Type[] SafeTypes(System.Reflection.Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }

        public void SetDirty() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    // The one scene this stand-in has: every live root object belongs to it.
    public struct Scene
    {
        public string name => "main";
        public string path => "main";
        public int buildIndex => 0;
        public int handle => 1;
        public bool isLoaded => true;
        public bool isDirty => false;
        public int rootCount => Runtime.Roots().Count;
        public bool IsValid() => true;
        public GameObject[] GetRootGameObjects() => Runtime.Roots().ToArray();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(Runtime.Roots());
        }

        /// <summary>
        /// Every Scene equals every other Scene here and hashes to 1, whereas Unity compares scenes
        /// by their handles.
        /// </summary>
        public override bool Equals(object other) => other is Scene;
        public override int GetHashCode() => 1;
        public static bool operator ==(Scene a, Scene b) => true;
        public static bool operator !=(Scene a, Scene b) => false;
    }

#pragma warning disable CS0067
    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene();
        public static Scene GetSceneAt(int index) => new Scene();
        public static Scene GetSceneByName(string name) => new Scene();
        public static bool SetActiveScene(Scene scene) => true;
        /// <summary>
        /// Does nothing in this stub, while Unity moves the root object into the given scene; the
        /// sceneLoaded, sceneUnloaded and activeSceneChanged events above are never raised here.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}
#pragma warning restore CS0067
