/*
 * Reads and writes a single object as JSON through Unity's JsonUtility, turning each failure into
 * a logged error instead of an exception. Loading falls back to a fresh default instance, so
 * callers get a usable object rather than null; saving reports success as a bool.
 */
using System;
using System.IO;
using UnityEngine;

namespace JalriTor.Highlights
{
    public static class HighlightsJsonUtility
    {
        public static T LoadFromFile<T>(string path) where T : new()
        {
            try
            {
                if (!File.Exists(path))
                    return new T();

                string json = File.ReadAllText(path);
                // A missing, empty or whitespace-only file counts as no data rather than a parse
                // error.
                if (string.IsNullOrWhiteSpace(json))
                    return new T();

                T obj = JsonUtility.FromJson<T>(json);
                return obj ?? new T();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[HighlightsJsonUtility] Failed loading JSON: {path}\n{ex}");
                return new T();
            }
        }

        public static bool SaveToFile<T>(string path, T obj, bool prettyPrint = true)
        {
            try
            {
                string json = JsonUtility.ToJson(obj, prettyPrint);
                File.WriteAllText(path, json);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[HighlightsJsonUtility] Failed saving JSON: {path}\n{ex}");
                return false;
            }
        }
    }
}
