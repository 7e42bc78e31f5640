/*
 * Keeps app-wide settings (tab choice, social links, license fields and a club/team API base URL)
 * in one serializable object and stores it as a single JSON string in PlayerPrefs. Load reads that
 * string and parses it with JsonHelper. It falls back to defaults when the stored value is empty,
 * whitespace or parses to null. Load, Save and Clone all pass their result through Normalize,
 * which edits the given instance in place and returns it.
 */
using System;
using UnityEngine;
using JalriTor.Highlights.Remote;

namespace JalriTor.UI.Broadcast
{
    [Serializable]
    public class GlobalSettingsData
    {
        /// <summary>
        /// All settings share this one PlayerPrefs entry, so changing the key makes Load return
        /// defaults instead of earlier saves.
        /// </summary>
        public const string PlayerPrefsKey = "JalriTor.GlobalSettings";

        public int defaultTabIndex;
        public bool useLastViewedTab = true;
        public int selectedTabIndex;

        public string socialYouTubeUrl = "";
        public string socialFacebookUrl = "";
        public string socialInstagramUrl = "";
        public string socialWebsiteUrl = "";

        public string licenseKey = "";
        public string licenseStatus = "";
        public string licenseApiBaseUrl = "";
        public string licenseFallbackKeysUrl = "";

        public string clubTeamApiBaseUrl = "";

        public static GlobalSettingsData CreateDefault()
        {
            // Sets the same values as the field initializers, so a default object matches one
            // built with new.
            return new GlobalSettingsData
            {
                useLastViewedTab = true,
                defaultTabIndex = 0,
                selectedTabIndex = 0,
                socialYouTubeUrl = "",
                socialFacebookUrl = "",
                socialInstagramUrl = "",
                socialWebsiteUrl = "",
                licenseKey = "",
                licenseStatus = "",
                licenseApiBaseUrl = "",
                licenseFallbackKeysUrl = "",
                clubTeamApiBaseUrl = ""
            };
        }
    }

    public static class GlobalSettingsStore
    {
        public static GlobalSettingsData Load()
        {
            var json = PlayerPrefs.GetString(GlobalSettingsData.PlayerPrefsKey, "");
            if (!string.IsNullOrWhiteSpace(json))
            {
                GlobalSettingsData parsed = JsonHelper.FromJsonOrNull<GlobalSettingsData>(json);
                if (parsed != null)
                {
                    // Parsed data can be out of range or have null strings, so it is normalized
                    // before anyone sees it.
                    return Normalize(parsed);
                }
            }

            return GlobalSettingsData.CreateDefault();
        }

        public static void Save(GlobalSettingsData data)
        {
            // Normalize changes the caller's own object, so after Save the caller also sees
            // clamped indices and empty strings. A null argument saves a fresh default object.
            data = Normalize(data);
            var json = JsonUtility.ToJson(data);
            PlayerPrefs.SetString(GlobalSettingsData.PlayerPrefsKey, json);
            // Writes to disk now rather than leaving the change to be flushed later by Unity.
            PlayerPrefs.Save();
        }

        public static GlobalSettingsData Clone(GlobalSettingsData data)
        {
            if (data == null)
            {
                return GlobalSettingsData.CreateDefault();
            }

            // Round-tripping through JSON copies the serialized fields, so later edits to the copy
            // do not touch the source.
            var json = JsonUtility.ToJson(data);
            var copy = JsonUtility.FromJson<GlobalSettingsData>(json);
            return Normalize(copy);
        }

        public static GlobalSettingsData Normalize(GlobalSettingsData data)
        {
            if (data == null)
            {
                data = GlobalSettingsData.CreateDefault();
            }

            // Both indices are kept within 0 to 5, so a stored 7 becomes 5 and -1 becomes 0.
            data.defaultTabIndex = Mathf.Clamp(data.defaultTabIndex, 0, 5);
            data.selectedTabIndex = Mathf.Clamp(data.selectedTabIndex, 0, 5);

            // Each string field gets the same null check, so callers never see a null string.
            if (data.socialYouTubeUrl == null)
            {
                data.socialYouTubeUrl = string.Empty;
            }

            if (data.socialFacebookUrl == null)
            {
                data.socialFacebookUrl = string.Empty;
            }

            if (data.socialInstagramUrl == null)
            {
                data.socialInstagramUrl = string.Empty;
            }

            if (data.socialWebsiteUrl == null)
            {
                data.socialWebsiteUrl = string.Empty;
            }

            if (data.licenseKey == null)
            {
                data.licenseKey = string.Empty;
            }

            if (data.licenseStatus == null)
            {
                data.licenseStatus = string.Empty;
            }

            if (data.licenseApiBaseUrl == null)
            {
                data.licenseApiBaseUrl = string.Empty;
            }

            if (data.licenseFallbackKeysUrl == null)
            {
                data.licenseFallbackKeysUrl = string.Empty;
            }

            if (data.clubTeamApiBaseUrl == null)
            {
                data.clubTeamApiBaseUrl = string.Empty;
            }

            return data;
        }
    }
}
