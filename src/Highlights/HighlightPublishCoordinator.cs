/*
 * Registers a finished YouTube upload or a feature request for a highlight with the PriveNor video
 * registry server, then mirrors the outcome into the local highlights library. Each public Begin
 * method starts a coroutine that builds a request and waits on registryClient until its callback
 * fires. Only after that wait does it touch the library. Local edits go to the copy the library
 * returns for highlight.id, not to the object passed in. A feature request needs the
 * serverRegistryId that a successful registration stores.
 */
using System;
using System.Collections;
using UnityEngine;

namespace JalriTor.Highlights
{
    public class HighlightPublishCoordinator : MonoBehaviour
    {
        [SerializeField] private PriveNorVideoRegistryClient registryClient;

        private HighlightsLibraryService _library;

        /// <summary>
        /// The library is only constructed here; LoadIndex is called inside each routine after the
        /// server replies, right before the lookup.
        /// </summary>
        private void Awake()
        {
            _library = new HighlightsLibraryService();
        }

        /// <summary>
        /// Returns at once; onComplete, which may be null, later gets (success, message), where
        /// message is the server record id on success and an error text otherwise.
        /// </summary>
        public void BeginRegisterUploadedHighlight(
            HighlightRecord highlight,
            YouTubeUploadResult uploadResult,
            string uploadedByUserId,
            string uploadedByDisplayName,
            string clubId,
            string clubName,
            Action<bool, string> onComplete)
        {
            StartCoroutine(RegisterRoutine(
                highlight,
                uploadResult,
                uploadedByUserId,
                uploadedByDisplayName,
                clubId,
                clubName,
                onComplete));
        }

        private IEnumerator RegisterRoutine(
            HighlightRecord highlight,
            YouTubeUploadResult uploadResult,
            string uploadedByUserId,
            string uploadedByDisplayName,
            string clubId,
            string clubName,
            Action<bool, string> onComplete)
        {
            // A null highlight fails before any network call, so nothing is sent and the library
            // is untouched.
            if (highlight == null)
            {
                onComplete?.Invoke(false, "Highlight is null.");
                yield break;
            }

            // sportType is sent as its enum name, and uploadedUtc is stamped now in round-trip
            // ("o") ISO 8601 form, which ends in Z for UTC.
            var req = new VideoRegistryRegisterRequest
            {
                uploadedByUserId = uploadedByUserId,
                uploadedByDisplayName = uploadedByDisplayName,
                clubId = clubId,
                clubName = clubName,
                youtubeChannelId = uploadResult.channelId,
                youtubeChannelTitle = uploadResult.channelTitle,
                youtubeVideoId = uploadResult.videoId,
                youtubeVideoUrl = uploadResult.videoUrl,
                youtubePrivacyStatus = uploadResult.privacyStatus,
                title = highlight.title,
                description = highlight.description,
                tags = highlight.tags,
                sportType = highlight.sportType.ToString(),
                eventType = highlight.eventType,
                localHighlightId = highlight.id,
                matchId = highlight.matchId,
                matchTitle = highlight.matchTitle,
                competitionName = highlight.competitionName,
                venueName = highlight.venueName,
                sourceSceneName = highlight.sourceSceneName,
                sourceModuleName = highlight.sourceModuleName,
                featureRequestedOnPriveNor = highlight.featureRequestedOnPriveNor,
                featureRequestedUtc = highlight.featureRequestedUtc,
                featureRequestStatus = highlight.featureRequestStatus,
                uploadedUtc = DateTime.UtcNow.ToString("o")
            };

            VideoRegistryRegisterResponse response = null;
            // The lambda is the only place response is set; if the client finishes without
            // invoking it, response stays null and is handled below as a failure with "No server
            // response.".
            yield return registryClient.RegisterVideo(req, (r) => response = r);

            _library.LoadIndex();

            if (response == null || !response.success)
            {
                // In this branch the record is marked "Failed" with the server error, and none of
                // the YouTube ids from uploadResult are stored.
                var existing = _library.GetById(highlight.id, true);
                if (existing != null)
                {
                    existing.title = highlight.title;
                    existing.description = highlight.description;
                    existing.youtubePrivacyStatus = highlight.youtubePrivacyStatus;
                    existing.uploadStatus = "Failed";
                    existing.uploadError = response != null ? response.error : "No server response.";
                    _library.AddOrUpdate(existing, true);
                }

                onComplete?.Invoke(false, response != null ? response.error : "No server response.");
                yield break;
            }

            // If the library has no record for highlight.id, nothing is saved locally, yet
            // onComplete still reports success with the server's record id.
            var stored = _library.GetById(highlight.id, true);
            if (stored != null)
            {
                stored.title = highlight.title;
                stored.description = highlight.description;
                // This is overwritten a few lines down by uploadResult.privacyStatus, so the
                // stored privacy ends up as the one from the upload result.
                stored.youtubePrivacyStatus = highlight.youtubePrivacyStatus;
                stored.tags = highlight.tags;
                stored.featureRequestedOnPriveNor = highlight.featureRequestedOnPriveNor;
                stored.featureRequestedUtc = highlight.featureRequestedUtc;
                stored.featureRequestStatus = highlight.featureRequestStatus;

                stored.uploadedToYouTube = true;
                stored.youtubeVideoId = uploadResult.videoId;
                stored.youtubeVideoUrl = uploadResult.videoUrl;
                stored.youtubeChannelId = uploadResult.channelId;
                stored.youtubeChannelTitle = uploadResult.channelTitle;
                stored.youtubePrivacyStatus = uploadResult.privacyStatus;
                stored.uploadedByUserId = uploadedByUserId;
                stored.uploadedByDisplayName = uploadedByDisplayName;
                // Reusing req.uploadedUtc keeps the local timestamp identical to the one sent to
                // the server.
                stored.uploadedUtc = req.uploadedUtc;
                // Storing recordId here is what lets RequestFeatureRoutine pass its check later.
                stored.serverRegistryId = response.recordId;
                stored.uploadStatus = "Uploaded";
                stored.uploadError = "";

                _library.AddOrUpdate(stored, true);
            }

            onComplete?.Invoke(true, response.recordId);
        }

        public void BeginRequestFeature(HighlightRecord highlight, string userId, string displayName, Action<bool, string> onComplete)
        {
            StartCoroutine(RequestFeatureRoutine(highlight, userId, displayName, onComplete));
        }

        private IEnumerator RequestFeatureRoutine(HighlightRecord highlight, string userId, string displayName, Action<bool, string> onComplete)
        {
            // The check reads serverRegistryId on the object passed in, not on the library copy,
            // so the caller must hold a record that already carries it; whitespace-only ids count
            // as missing.
            if (highlight == null || string.IsNullOrWhiteSpace(highlight.serverRegistryId))
            {
                onComplete?.Invoke(false, "No server registry ID found.");
                yield break;
            }

            var req = new VideoFeatureRequest
            {
                recordId = highlight.serverRegistryId,
                requestedByUserId = userId,
                requestedByDisplayName = displayName,
                requestedUtc = DateTime.UtcNow.ToString("o")
            };

            VideoFeatureResponse response = null;
            yield return registryClient.RequestFeature(req, (r) => response = r);

            _library.LoadIndex();

            // Unlike a failed registration, a failed feature request leaves the local record
            // unchanged.
            if (response == null || !response.success)
            {
                onComplete?.Invoke(false, response != null ? response.error : "No server response.");
                yield break;
            }

            var local = _library.GetById(highlight.id, true);
            if (local != null)
            {
                // The status saved comes from the server response, and requestedUtc is the same
                // string that was sent.
                local.featureRequestedOnPriveNor = true;
                local.featureRequestedUtc = req.requestedUtc;
                local.featureRequestStatus = response.status;
                _library.AddOrUpdate(local, true);
            }

            onComplete?.Invoke(true, response.status);
        }
    }
}
