/*
 * A serializable settings record for a stream: the RTMP endpoint, video format, YouTube
 * identifiers and privacy, and microphone preferences. Its fields are public so JsonUtility in
 * BroadcastSettingsStore can serialize them, and the initializers match CreateSafeLiveDefault's
 * video values. Static helpers convert privacy between free text, the lower-case API token and a
 * dropdown index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalriTor.UI.Broadcast
{
    [Serializable]
    public class BroadcastSettings
    {
        public string rtmpUrl = "";
        public int width = 1920;
        public int height = 1080;
        public int fps = 30;
        public int bitrateKbps = 6800;
        public bool vFlip = false;

        public string youtubeBroadcastId = "";
        public string youtubeStreamId = "";
        public string youtubeWatchUrl = "";
        public string youtubeShortUrl = "";

        // YouTube privacy sent to liveBroadcasts.insert status.privacyStatus.
        // Stored as the lower-case API token: public/unlisted/private.
        public string youtubePrivacyStatus = YouTubePrivacyUnlisted;

        /// <summary>
        /// The key under which BroadcastSettingsStore keeps this object as JSON.
        /// </summary>
        public const string PlayerPrefsKey = "JalriTor.BroadcastSettings";

        public const string YouTubePrivacyUnlisted = "unlisted";
        public const string YouTubePrivacyPublic = "public";
        public const string YouTubePrivacyPrivate = "private";

        public string preferredMicDevice = "";
        public List<string> preferredMicDevices = new List<string>();

        public static BroadcastSettings CreateSafeLiveDefault()
        {
            return new BroadcastSettings
            {
                width = 1920,
                height = 1080,
                fps = 30,
                bitrateKbps = 6800,
                vFlip = false,
                youtubePrivacyStatus = YouTubePrivacyUnlisted,
                preferredMicDevices = new List<string>()
            };
        }

        /// <summary>
        /// Trims and lower-cases, maps "listed" to public, and turns anything unrecognized,
        /// including null, into unlisted; for example " Private " gives "private" and "hidden"
        /// gives "unlisted".
        /// </summary>
        public static string NormalizeYouTubePrivacyStatus(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();

            // YouTube's API token for public is "public". Some users understand
            // this better as "Listed", so accept that as a friendly alias.
            if (normalized == "listed")
                normalized = YouTubePrivacyPublic;

            if (normalized == YouTubePrivacyPublic ||
                normalized == YouTubePrivacyPrivate ||
                normalized == YouTubePrivacyUnlisted)
                return normalized;

            return YouTubePrivacyUnlisted;
        }

        /// <summary>
        /// Index order 0 unlisted, 1 public, 2 private must match the option order that
        /// BroadcastSettingsModal builds: "Unlisted", "Listed", "Private".
        /// </summary>
        public static int YouTubePrivacyStatusToDropdownIndex(string value)
        {
            switch (NormalizeYouTubePrivacyStatus(value))
            {
                case YouTubePrivacyPublic: return 1;
                case YouTubePrivacyPrivate: return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Any index other than 1 or 2, including -1, maps to unlisted.
        /// </summary>
        public static string YouTubePrivacyStatusFromDropdownIndex(int index)
        {
            switch (index)
            {
                case 1: return YouTubePrivacyPublic;
                case 2: return YouTubePrivacyPrivate;
                default: return YouTubePrivacyUnlisted;
            }
        }

        /// <summary>
        /// Non-positive values are replaced by a default before clamping; for example width 2560
        /// becomes 1920, fps 60 becomes 30, bitrate 0 becomes 6800 and bitrate 3500 becomes 6000.
        /// </summary>
        public void ApplySafeYouTubePreset()
        {
            width = Mathf.Clamp(width <= 0 ? 1920 : width, 320, 1920);
            height = Mathf.Clamp(height <= 0 ? 1080 : height, 240, 1080);
            fps = Mathf.Clamp(fps <= 0 ? 30 : fps, 10, 30);
            bitrateKbps = Mathf.Clamp(bitrateKbps <= 0 ? 6800 : bitrateKbps, 6000, 8000);
        }

        /// <summary>
        /// Merges the list and the single field, skipping blank and exactly duplicate names; list
        /// entries come first in order and the single field last. For example, list A, blank, A
        /// with single B gives A, B.
        /// </summary>
        public List<string> GetPreferredMicDevicesNormalized()
        {
            var result = new List<string>();

            if (preferredMicDevices != null)
            {
                for (int i = 0; i < preferredMicDevices.Count; i++)
                {
                    var name = preferredMicDevices[i];
                    if (!string.IsNullOrWhiteSpace(name) && !result.Contains(name))
                        result.Add(name);
                }
            }

            if (!string.IsNullOrWhiteSpace(preferredMicDevice) &&
                !result.Contains(preferredMicDevice))
            {
                result.Add(preferredMicDevice);
            }

            return result;
        }
    }
}
