// Engine stand-in: what the start (the host program) and the tests call to do the engine's part:
// register scenes and Resources prefabs, load the first scene, run frames, type keys, quit.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Registers a scene: its builder creates the scene's objects; references are filled after it.</summary>
        public static void RegisterScene(string name, Action build) => Engine.SceneBuilders[name] = build;

        /// <summary>Registers a prefab that Resources.Load(path) returns; it lives outside every scene.</summary>
        public static void RegisterResource(string path, Func<GameObject> build)
        {
            Resources.Builders[path] = () =>
            {
                Engine.Suspend();
                try { return SceneReferences.MakeAsset(build()); }
                finally { Engine.Resume(Array.Empty<GameObject>()); }
            };
        }

        /// <summary>Turns an object the start built into a prefab template that lives outside every scene.</summary>
        public static GameObject MakeTemplate(GameObject root) => SceneReferences.MakeAsset(root);

        /// <summary>Gives a button the start made for an owner's field its label child, as the scene fill does.</summary>
        public static void AddButtonLabel(Component owner, string field, Component button) => SceneReferences.AddLabel(owner, field, button);

        /// <summary>Registers a project asset (e.g. a ScriptableObject) that fills the scene fields of its type.</summary>
        public static void RegisterAsset(Object asset) => SceneReferences.SharedAssets.Add(asset);

        /// <summary>Leaves a serialized reference unset when scenes are built (the code looks it up itself).</summary>
        public static void KeepEmpty(Type type, string field) => SceneReferences.KeptEmpty.Add((type, field));

        /// <summary>Loads a scene now, as the player does with its first scene.</summary>
        public static void LoadScene(string name)
        {
            Engine.EnsureMainThread();
            Engine.LoadNow(name);
        }

        public static void Frame() => Engine.Frame();

        /// <summary>Destroys every object and forgets scenes and prefabs, as a new session would start.</summary>
        public static void Reset() => Engine.Reset();

        /// <summary>Runs frames until the condition holds or the time passes (the last frame at its end); true when the condition held.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            double end = Engine.Realtime + seconds;
            while (!Engine.HasQuit)
            {
                Frame();
                if (condition != null && condition()) return true;
                if (Engine.Realtime >= end) return false;
                WaitForNextFrame();
            }
            return condition != null && condition();
        }

        /// <summary>
        /// Sleeps out the rest of the last frame: the engine paces its frames by Application.targetFrameRate,
        /// 60 a second (the display's) while none is set.
        /// </summary>
        public static void WaitForNextFrame()
        {
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double rest = Engine.s_LastFrame + 1.0 / rate - Engine.Realtime;
            if (rest > 0) System.Threading.Thread.Sleep((int)Math.Ceiling(rest * 1000));
        }

        public static void PressKey(KeyCode key) => Input.Press(key);

        public static bool QuitRequested => Engine.QuitRequested;

        public static bool HasQuit => Engine.HasQuit;

        public static void Quit() => Engine.Quit();

        /// <summary>The root objects of the loaded scenes, then those kept across loads.</summary>
        public static IEnumerable<GameObject> Roots() => Engine.AllRoots();
    }
}
