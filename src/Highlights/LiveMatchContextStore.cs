/*
 * Keeps the latest match context for other components and copies it on every write and every read,
 * so no caller shares an instance with the store or with another caller. UpdateSnapshot ignores
 * null, stores a copy and stamps it with the real time since startup. TryGetSnapshot hands out a
 * copy only when the stored snapshot identifies something.
 */
using UnityEngine;

namespace JalriTor.Highlights
{
    public class LiveMatchContextStore : MonoBehaviour
    {
        [SerializeField] private MatchContextSnapshot currentSnapshot = new MatchContextSnapshot();

        public MatchContextSnapshot CurrentSnapshot => Clone(currentSnapshot);

        public void UpdateSnapshot(MatchContextSnapshot snapshot)
        {
            if (snapshot == null)
                return;

            currentSnapshot = Clone(snapshot);
            // Any capturedAt the caller set is replaced with the store's own clock reading.
            currentSnapshot.capturedAt = Time.realtimeSinceStartupAsDouble;
        }

        public bool TryGetSnapshot(out MatchContextSnapshot snapshot)
        {
            snapshot = null;
            if (currentSnapshot == null)
                return false;

            // A snapshot counts as empty only when its match id, title and event type are all
            // blank.
            if (string.IsNullOrWhiteSpace(currentSnapshot.matchId)
                && string.IsNullOrWhiteSpace(currentSnapshot.title)
                && string.IsNullOrWhiteSpace(currentSnapshot.eventType))
            {
                return false;
            }

            snapshot = Clone(currentSnapshot);
            return true;
        }

        private static MatchContextSnapshot Clone(MatchContextSnapshot source)
        {
            if (source == null)
                return null;

            // Copies field by field. Every field is a string or a number, so nothing mutable is
            // shared, and any field added to the snapshot class is lost in copies unless it is
            // listed here.
            return new MatchContextSnapshot
            {
                matchId = source.matchId,
                matchTitle = source.matchTitle,
                competitionName = source.competitionName,
                venueName = source.venueName,
                teamA = source.teamA,
                teamB = source.teamB,
                teamName = source.teamName,
                eventType = source.eventType,
                title = source.title,
                playerName = source.playerName,
                batsmanName = source.batsmanName,
                bowlerName = source.bowlerName,
                innings = source.innings,
                score = source.score,
                wickets = source.wickets,
                overs = source.overs,
                matchFormat = source.matchFormat,
                groundCamera = source.groundCamera,
                capturedAt = source.capturedAt
            };
        }
    }
}
