/*
 * Plays a highlight clip through an AVPro MediaPlayer, preferring the record's remote URL and
 * otherwise an existing local file. It hides the player root when stopped or disabled. IsPlaying
 * and CurrentTexture expose the player state for UI display and give false or null while no player
 * or texture producer is available.
 */
using System;
using System.IO;
using UnityEngine;
using RenderHeads.Media.AVProVideo;

namespace JalriTor.Highlights
{
    /// <summary>
    /// AVPro-based replay clip player for the highlight player UI.
    /// </summary>
    public class AvProHighlightReplayPlayerController : MonoBehaviour
    {
        [SerializeField] private MediaPlayer mediaPlayer;
        [SerializeField] private GameObject playerRoot;
        [SerializeField] private bool autoPlay = true;
        [SerializeField] private bool muteAudio;

        /// <summary>
        /// Only checks that a MediaPlayer is assigned, not that any media is open.
        /// </summary>
        public bool IsReady => mediaPlayer != null;
        public Texture CurrentTexture => mediaPlayer != null && mediaPlayer.TextureProducer != null
            ? mediaPlayer.TextureProducer.GetTexture()
            : null;
        public bool IsPlaying => mediaPlayer != null && mediaPlayer.Control != null && mediaPlayer.Control.IsPlaying();

        public void PlayHighlight(HighlightRecord record)
        {
            if (record == null)
                return;

            string playablePath;
            // Checked before the player root is shown, so a record with no playable source leaves
            // the UI unchanged.
            if (!TryGetPlayablePath(record, out playablePath))
            {
                Debug.LogWarning("[AvProHighlightReplayPlayerController] Local replay clip is not ready.");
                return;
            }

            if (playerRoot != null)
                playerRoot.SetActive(true);

            if (mediaPlayer == null)
            {
                Debug.LogWarning("[AvProHighlightReplayPlayerController] MediaPlayer is not assigned.");
                return;
            }

            try
            {
                mediaPlayer.AudioMuted = muteAudio;
                // The source is opened as an absolute path or URL, which covers both the trimmed
                // remote URL and the local file path from TryGetPlayablePath.
                mediaPlayer.OpenMedia(MediaPathType.AbsolutePathOrURL, playablePath, autoPlay);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AvProHighlightReplayPlayerController] Failed to open replay clip: " + ex.Message);
            }
        }

        public void Stop()
        {
            if (mediaPlayer != null)
            {
                try
                {
                    // Exceptions from closing are swallowed so the root is still hidden
                    // afterwards.
                    mediaPlayer.CloseMedia();
                }
                catch
                {
                }
            }

            if (playerRoot != null)
                playerRoot.SetActive(false);
        }

        private static bool TryGetPlayablePath(HighlightRecord record, out string pathOrUrl)
        {
            pathOrUrl = string.Empty;
            if (record == null)
                return false;

            // A non-blank remote URL wins without any reachability check; only the local path is
            // tested for existence.
            if (!string.IsNullOrWhiteSpace(record.remoteClipUrl))
            {
                pathOrUrl = record.remoteClipUrl.Trim();
                return true;
            }

            if (string.IsNullOrWhiteSpace(record.videoFilePath))
                return false;

            string path = record.videoFilePath.Trim();
            if (!File.Exists(path))
                return false;

            pathOrUrl = path;
            return true;
        }

        private void OnDisable()
        {
            // Closes playback whenever the component or its object is deactivated.
            Stop();
        }
    }
}
