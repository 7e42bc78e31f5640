// Engine stand-in: Time from the frame loop, Debug to standard error, Application (data folder from
// JALRITOR_DATA, OpenURL as a stand-in browser), PlayerPrefs in a JSON file, the clipboard, Input
// fed by the start's typed keys, and the small engine settings classes src touches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        private const float MaximumDeltaTime = 0.3333333f;
        public static float realtimeSinceStartup => (float)Engine.Realtime;
        public static double realtimeSinceStartupAsDouble => Engine.Realtime;

        internal static void BeginFrame(float unscaled)
        {
            frameCount++;
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            deltaTime = Math.Min(unscaled, MaximumDeltaTime) * timeScale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static void Write(string level, object message, Object context)
        {
            string ctx = context != null && !ReferenceEquals(context, null) ? $" [{context.name}]" : "";
            Console.Error.WriteLine($"{level}{message}{ctx}");
        }

        public static void Log(object message) => Write("", message, null);
        public static void Log(object message, Object context) => Write("", message, context);
        public static void LogWarning(object message) => Write("Warning: ", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message, context);
        public static void LogError(object message) => Write("Error: ", message, null);
        public static void LogError(object message, Object context) => Write("Error: ", message, context);
        public static void LogException(Exception exception) => Write("Exception: ", exception, null);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception, context);
    }

    public static class Application
    {
        private static readonly HttpClient Browser = new HttpClient();

        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("JALRITOR_DATA");
                if (string.IsNullOrWhiteSpace(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "JalriTor");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Gives the program's own base folder, unlike a Unity player, where dataPath names the
        /// game's data folder rather than the executable's folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.SceneBuilders.ContainsKey(levelName);

        public static void Quit() => Engine.QuitRequested = true;

        /// <summary>Logs the URL; for http(s) the stand-in browser fetches it, following redirects.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log($"[Application.OpenURL] {url}");
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return;
            if (!uri.IsLoopback) return; // The stand-in browser only reaches this machine.
            Task.Run(async () =>
            {
                try { using HttpResponseMessage r = await Browser.GetAsync(url); }
                catch (Exception e) { Console.Error.WriteLine($"[Application.OpenURL] {url}: {e.Message}"); }
            });
        }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, object> s_Values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();
                return s_Values;
            }
        }

        /// <summary>Forgets the loaded values so the next read comes from the file (a new session).</summary>
        internal static void Unload() => s_Values = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static void SetInt(string key, int value) => Values[key] = (long)value;

        public static string GetString(string key, string defaultValue = "")
            => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static int GetInt(string key, int defaultValue = 0)
            => Values.TryGetValue(key, out object v) && (v is long || v is int) ? Convert.ToInt32(v) : defaultValue;

        public static void Save()
        {
            if (s_Values == null) return;
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(s_Values, Formatting.Indented));
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string held in this process that starts empty; unlike Unity, nothing is read
        /// from or written to the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                string seed = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
            }
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>The start's typed `key` command: down this frame, up the next.</summary>
        internal static void Press(KeyCode key) => Down.Add(key);

        internal static void EndFrame() => Down.Clear();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }
}
