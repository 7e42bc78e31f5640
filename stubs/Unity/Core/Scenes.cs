// Engine stand-in: UnityEngine.SceneManagement over the scenes the start registers, and Resources
// over the assets it registers by path.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public int handle { get; }
        public string name { get; }
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => Engine.ActiveScene;

        /// <summary>Loads at the end of this frame, as the engine does.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestLoad(sceneName);

        public static AsyncOperation LoadSceneAsync(string sceneName) => Engine.RequestLoad(sceneName);

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Func<Object>> Builders = new Dictionary<string, Func<Object>>();
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();

        internal static void Clear()
        {
            Builders.Clear();
            Loaded.Clear();
        }

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static Object Load(string path)
        {
            if (Loaded.TryGetValue(path, out Object asset) && asset) return asset;
            if (!Builders.TryGetValue(path, out Func<Object> build)) return null;
            return Loaded[path] = build();
        }

        /// <summary>
        /// Only scene objects and registered prefab templates are searched, so an object built
        /// through Load that lives outside every scene is left out, unlike Unity, which also
        /// returns loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Engine.FindInScenes(typeof(T), true).Concat(SceneReferences.Assets(typeof(T))).Distinct().Cast<T>().ToArray();
    }
}
