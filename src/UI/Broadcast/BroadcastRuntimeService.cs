/*
 * Holds one shared, static record of the current broadcast session and raises OnChanged after
 * updates so listeners can refresh. BeginRequestedStream starts a session with its IDs and watch
 * URL. SetRtmpConnected and SetYoutubeLive then advance it, while StopAndClear and ResetUiSession
 * both wipe it. CanShare becomes true only once streaming was requested, the broadcast went live
 * and a non-blank watch URL is stored.
 */
using System;
using UnityEngine;

namespace JalriTor.UI.Broadcast
{
    public static class BroadcastRuntimeService
    {
        public static event Action OnChanged;

        private static readonly BroadcastRuntimeState _state = new BroadcastRuntimeState();

        /// <summary>
        /// Returns the same mutable instance held in _state, so changes made directly through it do
        /// not raise OnChanged.
        /// </summary>
        public static BroadcastRuntimeState State => _state;

        public static void BeginRequestedStream(
            string broadcastId,
            string streamId,
            string watchUrl)
        {
            // Null arguments are stored as empty strings. The RTMP and live flags are reset so a
            // new request never inherits them from an earlier session.
            _state.userRequestedStreaming = true;
            _state.connectedToRtmp = false;
            _state.youtubeWentLive = false;
            _state.youtubeBroadcastId = broadcastId ?? "";
            _state.youtubeStreamId = streamId ?? "";
            _state.youtubeWatchUrl = watchUrl ?? "";
            NotifyChanged();
        }

        public static void SetRtmpConnected(bool connected)
        {
            // Skips the event when the flag already has this value.
            if (_state.connectedToRtmp == connected)
                return;

            _state.connectedToRtmp = connected;
            NotifyChanged();
        }

        public static void SetYoutubeLive(bool live, string watchUrl = null)
        {
            // Unlike SetRtmpConnected, this notifies on every call. A null watchUrl keeps the
            // stored URL.
            _state.youtubeWentLive = live;

            if (watchUrl != null)
                _state.youtubeWatchUrl = watchUrl ?? "";

            NotifyChanged();
        }

        public static void StopAndClear()
        {
            _state.Clear();
            NotifyChanged();
        }

        public static void ResetUiSession()
        {
            _state.Clear();
            NotifyChanged();
        }

        private static void NotifyChanged()
        {
            OnChanged?.Invoke();
        }
    }

    [Serializable]
    public class BroadcastRuntimeState
    {
        public bool userRequestedStreaming;
        public bool connectedToRtmp;
        public bool youtubeWentLive;
        public string youtubeWatchUrl;
        public string youtubeBroadcastId;
        public string youtubeStreamId;

        public bool CanShare =>
            userRequestedStreaming &&
            youtubeWentLive &&
            !string.IsNullOrWhiteSpace(youtubeWatchUrl);

        public void Clear()
        {
            userRequestedStreaming = false;
            connectedToRtmp = false;
            youtubeWentLive = false;
            youtubeWatchUrl = "";
            youtubeBroadcastId = "";
            youtubeStreamId = "";
        }
    }
}
