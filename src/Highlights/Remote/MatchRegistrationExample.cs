/*
 * Builds a match registration from the caller's data plus the user and channel IDs in the client's
 * config, then yields to the client's RegisterMatch and passes both callbacks through unchanged.
 */
using System;
using System.Collections;
using UnityEngine;

namespace JalriTor.Highlights.Remote
{
    public class MatchRegistrationExample : MonoBehaviour
    {
        [SerializeField] private JalriTorHighlightsApiClient apiClient;

        public IEnumerator RegisterCompletedMatch(
            string matchId,
            string sport,
            string title,
            string youtubeVideoId,
            string youtubeVideoUrl,
            Action<RegisterMatchResponse> onSuccess,
            Action<string> onError)
        {
            // apiClient and its Config must be assigned, because they are read right away.
            // endedUtc is the current UTC time in round-trip "o" text format. clubId, clubName and
            // startedUtc stay null.
            RegisterMatchRequest request = new RegisterMatchRequest
            {
                matchId = matchId,
                userId = apiClient.Config.userId,
                sport = sport,
                title = title,
                youtubeVideoId = youtubeVideoId,
                youtubeVideoUrl = youtubeVideoUrl,
                youtubeChannelId = apiClient.Config.youtubeChannelId,
                endedUtc = DateTime.UtcNow.ToString("o")
            };

            yield return apiClient.RegisterMatch(request, onSuccess, onError);
        }
    }
}
