/*
 * Stores one token record in PlayerPrefs under a single key: Save writes it as JSON and flushes,
 * Load parses it back, and Clear removes it so the next Load returns null.
 */
using UnityEngine;

namespace JalriTor.Core.YouTube
{
    /// <summary>
    /// Keeps the YouTube tokens in PlayerPrefs as JSON, so sign-in survives a restart.
    /// </summary>
    public static class YouTubeAuthStore
    {
        private const string PrefKey = "YT_AuthTokens";

        /// <summary>
        /// Null when nothing usable is stored.
        /// </summary>
        public static YouTubeTokenData Load()
        {
            string json = PlayerPrefs.GetString(PrefKey, "");
            if (string.IsNullOrWhiteSpace(json)) return null;

            // Unreadable JSON counts as nothing stored instead of reaching the caller.
            try
            {
                var tokens = JsonUtility.FromJson<YouTubeTokenData>(json);
                // Rejected only when both tokens are blank; a record holding just a refresh token
                // is returned.
                if (tokens == null ||
                    (string.IsNullOrWhiteSpace(tokens.access_token) && string.IsNullOrWhiteSpace(tokens.refresh_token)))
                    return null;
                return tokens;
            }
            catch
            {
                return null;
            }
        }

        public static void Save(YouTubeTokenData tokens)
        {
            // A null argument leaves the stored record unchanged; Clear removes it.
            if (tokens == null) return;
            PlayerPrefs.SetString(PrefKey, JsonUtility.ToJson(tokens));
            PlayerPrefs.Save();
        }

        public static void Clear()
        {
            PlayerPrefs.DeleteKey(PrefKey);
            PlayerPrefs.Save();
        }
    }
}
