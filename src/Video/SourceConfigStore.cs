/*
 * Persists the video source list as JSON under a single PlayerPrefs key, falling back to three
 * blank named entries when nothing usable is stored. Loading and saving both blank out entries
 * whose URL uses the webcam scheme.
 */
using System;
using UnityEngine;
using JalriTor.Highlights.Remote;

namespace JalriTor.Video
{
    public static class SourceConfigStore
    {
        public const string PlayerPrefsKey = "JalriTor_SourceConfig";

        public static SourceConfigData Load()
        {
            string json = PlayerPrefs.GetString(PlayerPrefsKey, "");
            // Empty stored text, JSON that fails to parse, or a null source list all fall through
            // to the defaults below.
            if (!string.IsNullOrWhiteSpace(json))
            {
                SourceConfigData data = JsonHelper.FromJsonOrNull<SourceConfigData>(json);
                if (data != null && data.sources != null)
                {
                    // The cleaned data is returned but not written back, so the stored JSON keeps
                    // webcam URLs until the next Save.
                    RemoveUnsupportedLocalWebcamSources(data);
                    return data;
                }
            }

            var defaults = new SourceConfigData();
            defaults.sources.Add(new SavedSourceEntry { displayName = "Source 1", url = "" });
            defaults.sources.Add(new SavedSourceEntry { displayName = "Source 2", url = "" });
            defaults.sources.Add(new SavedSourceEntry { displayName = "Source 3", url = "" });
            defaults.selectedIndex = 0;
            return defaults;
        }

        public static void Save(SourceConfigData data)
        {
            // This changes the caller's object, not just the serialized copy.
            RemoveUnsupportedLocalWebcamSources(data);
            string json = JsonUtility.ToJson(data);
            PlayerPrefs.SetString(PlayerPrefsKey, json);
            PlayerPrefs.Save();
        }

        private static void RemoveUnsupportedLocalWebcamSources(SourceConfigData data)
        {
            if (data == null || data.sources == null)
            {
                return;
            }

            for (int i = 0; i < data.sources.Count; i++)
            {
                SavedSourceEntry source = data.sources[i];
                if (source == null || string.IsNullOrWhiteSpace(source.url))
                {
                    continue;
                }

                string trimmedUrl = source.url.Trim();
                if (trimmedUrl.StartsWith("webcam://", StringComparison.OrdinalIgnoreCase))
                {
                    source.url = string.Empty;
                    source.sourceLabel = string.Empty;
                }
            }
        }
    }
}
