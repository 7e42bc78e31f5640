/*
 * Stores JSON strings in PlayerPrefs by key, writing to disk right after each save or clear.
 */
using UnityEngine;

namespace JalriTor.Navigation
{
    public static class SectionSaveStore
    {
        public static void SaveJson(string key, string json)
        {
            PlayerPrefs.SetString(key, json);
            PlayerPrefs.Save();
        }

        public static string LoadJson(string key)
        {
            return PlayerPrefs.GetString(key, "");
        }

        public static bool HasKey(string key)
        {
            // A key that holds an empty or whitespace-only string counts as absent.
            return PlayerPrefs.HasKey(key) &&
                   !string.IsNullOrWhiteSpace(PlayerPrefs.GetString(key, ""));
        }

        public static void Clear(string key)
        {
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
        }
    }
}
