/*
 * Serializable plain data for the outcome of a YouTube upload: a success flag, video and channel
 * identifiers, privacy status and an error message.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using DebugLog = UnityEngine.Debug;

namespace JalriTor.Highlights
{
    [Serializable]
    public class YouTubeUploadResult
    {
        public bool success;
        public string videoId;
        public string videoUrl;
        public string channelId;
        public string channelTitle;
        public string privacyStatus;
        public string error;
    }
}
