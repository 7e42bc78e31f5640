/*
 * Keeps an in-memory queue of highlight drafts and uploads them in one batch through the API
 * client, removing from the queue only the drafts the server reports as accepted. AddHighlight
 * gives a draft an id if it has none and replaces any queued draft with the same id, ignoring
 * case. SubmitAllPendingHighlights picks the drafts to send, builds one request, waits for
 * SaveHighlights, then prunes the queue before calling onSuccess.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalriTor.Highlights.Remote
{
    public class HighlightSyncManager : MonoBehaviour
    {
        [SerializeField] private JalriTorHighlightsApiClient apiClient;

        private readonly List<LocalHighlightDraft> _pendingHighlights = new List<LocalHighlightDraft>();

        public IReadOnlyList<LocalHighlightDraft> PendingHighlights => _pendingHighlights;

        public void AddHighlight(LocalHighlightDraft draft)
        {
            if (draft == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(draft.highlightId))
            {
                // The "N" format gives 32 hex digits without dashes, and the id is written back
                // into the caller's draft object.
                draft.highlightId = Guid.NewGuid().ToString("N");
            }

            // Replacing in place keeps the earlier draft's position in the queue.
            int existing = _pendingHighlights.FindIndex(h => h != null && string.Equals(h.highlightId, draft.highlightId, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                _pendingHighlights[existing] = draft;
                return;
            }

            _pendingHighlights.Add(draft);
        }

        public void ClearPending()
        {
            _pendingHighlights.Clear();
        }

        /// <summary>
        /// Runs as a Unity coroutine. A non-empty allowedHighlightIds restricts the upload to the
        /// listed ids, while a null or empty collection sends every queued draft.
        /// </summary>
        public IEnumerator SubmitAllPendingHighlights(
            string matchId,
            string sourceVideoId,
            string sourceWatchUrl,
            string sport,
            IReadOnlyCollection<string> allowedHighlightIds,
            Action<SaveHighlightsResponse> onSuccess,
            Action<string> onError)
        {
            if (apiClient == null)
            {
                onError?.Invoke("HighlightSyncManager is missing JalriTorHighlightsApiClient reference.");
                yield break;
            }

            List<LocalHighlightDraft> draftsToSend;

            if (allowedHighlightIds != null && allowedHighlightIds.Count > 0)
            {
                // Blank ids are dropped from the filter, and drafts with blank ids never match, so
                // a filtered submit never sends a draft that lacks an id.
                HashSet<string> allowedSet = new HashSet<string>(
                    allowedHighlightIds.Where(id => !string.IsNullOrWhiteSpace(id)),
                    StringComparer.OrdinalIgnoreCase);

                draftsToSend = _pendingHighlights.FindAll(h =>
                    h != null &&
                    !string.IsNullOrWhiteSpace(h.highlightId) &&
                    allowedSet.Contains(h.highlightId));
            }
            else
            {
                // A copy rather than the live list, so the set of sent drafts used for pruning
                // stays fixed while the request is pending.
                draftsToSend = new List<LocalHighlightDraft>(_pendingHighlights);
            }

            // With nothing to send, success is reported without any network call and the queue is
            // left as it is.
            if (draftsToSend.Count == 0)
            {
                onSuccess?.Invoke(new SaveHighlightsResponse
                {
                    success = true,
                    matchId = matchId
                });
                yield break;
            }

            SaveHighlightsRequest request = new SaveHighlightsRequest
            {
                userId = apiClient.Config.userId,
                youtubeChannelId = apiClient.Config.youtubeChannelId,
                matchId = matchId,
                sourceVideoId = sourceVideoId,
                sourceWatchUrl = sourceWatchUrl,
                highlights = new List<SaveHighlightItem>()
            };

            foreach (LocalHighlightDraft draft in draftsToSend)
            {
                // A draft's own sport takes precedence, and the sport argument is used only when
                // it is blank.
                request.highlights.Add(new SaveHighlightItem
                {
                    highlightId = draft.highlightId,
                    title = draft.title,
                    eventType = draft.eventType,
                    sport = string.IsNullOrWhiteSpace(draft.sport) ? sport : draft.sport,
                    player = draft.player,
                    team = draft.team,
                    tags = new List<string>(draft.tags),
                    startSeconds = draft.startSeconds,
                    endSeconds = draft.endSeconds,
                    capturedThumbnailBase64 = draft.capturedThumbnailBase64
                });
            }

            // The callbacks fill these locals, which are read only after the coroutine resumes
            // once SaveHighlights has finished.
            SaveHighlightsResponse response = null;
            string error = null;

            yield return apiClient.SaveHighlights(
                request,
                (r) => { response = r; },
                (e) => { error = e; });

            // A non-blank error wins over any response, and onSuccess is then not called.
            if (!string.IsNullOrWhiteSpace(error))
            {
                onError?.Invoke(error);
                yield break;
            }

            // A null or unsuccessful response leaves the queue unchanged but is still handed to
            // onSuccess below.
            if (response != null && response.success)
            {
                HashSet<string> acceptedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (response.accepted != null)
                {
                    foreach (AcceptedHighlight item in response.accepted)
                    {
                        if (item != null && !string.IsNullOrWhiteSpace(item.highlightId))
                        {
                            acceptedIds.Add(item.highlightId);
                        }
                    }
                }

                // A draft is removed only if it is the very object that was sent and its id was
                // accepted. For example, if A and B are sent and only A is accepted, B stays
                // queued, as does any draft that replaced A while the request was pending.
                _pendingHighlights.RemoveAll(h =>
                    h != null &&
                    draftsToSend.Exists(d => ReferenceEquals(d, h)) &&
                    !string.IsNullOrWhiteSpace(h.highlightId) &&
                    acceptedIds.Contains(h.highlightId));
            }

            onSuccess?.Invoke(response);
        }
    }
}
