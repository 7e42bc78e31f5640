/*
 * Persists broadcast settings as JSON in PlayerPrefs under a single key. Load parses the stored
 * text and falls back to safe live defaults when it is blank or unparseable. Loaded, saved and
 * cloned settings all pass through Normalize first.
 */
using UnityEngine;
using JalriTor.Highlights.Remote;

namespace JalriTor.UI.Broadcast
{
    public static class BroadcastSettingsStore
    {
        public static BroadcastSettings Load()
        {
            var json = PlayerPrefs.GetString(BroadcastSettings.PlayerPrefsKey, "");
            if (!string.IsNullOrWhiteSpace(json))
            {
                BroadcastSettings loaded = JsonHelper.FromJsonOrNull<BroadcastSettings>(json);
                if (loaded != null)
                    return Normalize(loaded);
            }

            return BroadcastSettings.CreateSafeLiveDefault();
        }

        public static void Save(BroadcastSettings settings)
        {
            // Normalize edits the passed object in place, so the caller's instance is changed as
            // well.
            settings = Normalize(settings);
            var json = JsonUtility.ToJson(settings);
            PlayerPrefs.SetString(BroadcastSettings.PlayerPrefsKey, json);
            PlayerPrefs.Save();
        }

        public static BroadcastSettings Clone(BroadcastSettings settings)
        {
            if (settings == null)
                return BroadcastSettings.CreateSafeLiveDefault();

            // The JSON round trip yields a separate object, so later edits to the clone leave the
            // source untouched.
            return Normalize(JsonUtility.FromJson<BroadcastSettings>(JsonUtility.ToJson(settings)));
        }

        public static BroadcastSettings Normalize(BroadcastSettings settings)
        {
            // Null is replaced by fresh defaults; otherwise the same instance is fixed up and
            // returned.
            if (settings == null)
                settings = BroadcastSettings.CreateSafeLiveDefault();

            if (settings.preferredMicDevices == null)
                settings.preferredMicDevices = new System.Collections.Generic.List<string>();

            settings.youtubePrivacyStatus = BroadcastSettings.NormalizeYouTubePrivacyStatus(settings.youtubePrivacyStatus);

            return settings;
        }
    }
}
