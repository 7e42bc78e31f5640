using UnityEngine;

namespace JalriTor.Core.YouTube
{
    public static class YouTubeApiRuntime
    {
        /// <summary>
        /// Returns the YouTubeApi in the loaded scenes, or creates one on a new object that is kept
        /// across scene loads.
        /// </summary>
        public static YouTubeApi ResolveOrCreate()
        {
            var existing = Object.FindFirstObjectByType<YouTubeApi>();
            if (existing != null) return existing;

            var go = new GameObject("YouTubeApi");
            Object.DontDestroyOnLoad(go);
            return go.AddComponent<YouTubeApi>();
        }
    }
}
