/*
 * Shows how a cricket highlight is saved: a record is built from the given paths and names and
 * upserted through an aggregate-mode HighlightsLibraryService, which reloads every Match_ index
 * first.
 */
using UnityEngine;

namespace JalriTor.Highlights
{
    public static class HighlightsSaveExample
    {
        public static void SaveCricketHighlight(
            string videoPath,
            string thumbPath,
            string matchTitle,
            string teamA,
            string teamB,
            string playerName)
        {
            var service = new HighlightsLibraryService();

            var record = new HighlightRecord
            {
                id = System.Guid.NewGuid().ToString("N"),
                sportType = SportType.Cricket,
                eventType = "Cricket.Six",
                title = playerName + " hits a six",
                description = "Auto-generated cricket highlight.",
                matchTitle = matchTitle,
                competitionName = "PriveNor League",
                teamA = teamA,
                teamB = teamB,
                videoFilePath = videoPath,
                thumbnailFilePath = thumbPath,
                durationSeconds = 12,
                createdUtc = System.DateTime.UtcNow.ToString("o"),
                sourceSceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                sourceModuleName = "JalriTor"
            };

            record.players.Add(playerName);

            // The record lands in the index.json of the Highlights folder found in videoPath or
            // thumbPath; if neither contains a /Highlights/ segment, no file receives it.
            service.AddOrUpdate(record, true);
        }
    }
}
