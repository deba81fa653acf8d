// Stand-in for the Unity engine's scene management: named scenes, the active one, and a host call that loads a scene.
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int s_nextHandle = 1;
        static Scene s_active = New("Main");
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        static Scene New(string name) => new Scene(s_nextHandle++, name);
        public static Scene GetActiveScene() => s_active;

        /// <summary>
        /// Host call: unloads the active scene (destroying its objects), then loads and activates a new one; build creates
        /// its objects before sceneLoaded is raised, as the engine's scene holds them when it loads.
        /// </summary>
        public static Scene LoadScene(string name, Action build = null)
        {
            Scene old = s_active;
            foreach (GameObject go in GameObject.Live.Where(g => g.scene == old && g.transform.parent == null).ToList())
                Object.DestroyImmediate(go);
            sceneUnloaded?.Invoke(old);
            s_active = New(name);
            build?.Invoke();
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
            return s_active;
        }

        internal static void ResetScenes()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            s_active = New("Main");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
