/*
 * Inspector context-menu actions that run HighlightPublishCoordinator against one stored
 * highlight, chosen by highlightId, and log the callback result to the Console.
 */
using UnityEngine;

namespace JalriTor.Highlights
{
    public class HighlightPublishDebugTester : MonoBehaviour
    {
        [SerializeField] private HighlightPublishCoordinator publishCoordinator;
        /// <summary>
        /// These are Inspector defaults; each action reads the current values when it runs.
        /// </summary>
        [SerializeField] private string highlightId = "hl_cricket_001";
        [SerializeField] private string userId = "user_123";
        [SerializeField] private string displayName = "Test User";
        [SerializeField] private string clubId = "club_001";
        [SerializeField] private string clubName = "Sample Club";

        [ContextMenu("Test Register Fake Upload")]
        public void TestRegisterFakeUpload()
        {
            // Each action builds its own library service and looks the highlight up; if none
            // matches, it logs an error and sends nothing.
            var library = new HighlightsLibraryService();
            var hl = library.GetById(highlightId, true);

            if (hl == null)
            {
                Debug.LogError($"Highlight not found: {highlightId}");
                return;
            }

            // The record is saved as "Uploading" first; the coordinator later replaces this with
            // "Uploaded" or "Failed" once the server answers.
            hl.uploadStatus = "Uploading";
            library.AddOrUpdate(hl, true);

            // A hand-built success result lets the registry step run without an actual YouTube
            // upload.
            var fake = new YouTubeUploadResult
            {
                success = true,
                videoId = "fake_video_123",
                videoUrl = "https://www.youtube.com/watch?v=fake_video_123",
                channelId = "fake_channel_001",
                channelTitle = "My Test Channel",
                privacyStatus = "unlisted"
            };

            publishCoordinator.BeginRegisterUploadedHighlight(
                hl,
                fake,
                userId,
                displayName,
                clubId,
                clubName,
                (ok, msg) =>
                {
                    Debug.Log($"Register result => ok={ok}, msg={msg}");
                });
        }

        [ContextMenu("Test Request Feature")]
        public void TestRequestFeature()
        {
            var library = new HighlightsLibraryService();
            var hl = library.GetById(highlightId, true);

            if (hl == null)
            {
                Debug.LogError($"Highlight not found: {highlightId}");
                return;
            }

            // This only reaches the server if the stored highlight already has a serverRegistryId;
            // otherwise the log shows ok=False with "No server registry ID found.".
            publishCoordinator.BeginRequestFeature(
                hl,
                userId,
                displayName,
                (ok, msg) =>
                {
                    Debug.Log($"Feature request result => ok={ok}, msg={msg}");
                });
        }
    }
}
