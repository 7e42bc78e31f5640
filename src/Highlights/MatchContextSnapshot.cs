/*
 * Serializable, flat record of match state at one moment: fixture, event, players, score line and
 * camera.
 */
using System;

namespace JalriTor.Highlights
{
    [Serializable]
    public class MatchContextSnapshot
    {
        public string matchId;
        public string matchTitle;
        public string competitionName;
        public string venueName;
        public string teamA;
        public string teamB;
        public string teamName;
        public string eventType;
        public string title;
        public string playerName;
        public string batsmanName;
        public string bowlerName;
        public int innings;
        public int score;
        public int wickets;
        public float overs;
        public string matchFormat;
        public string groundCamera;
        /// <summary>
        /// LiveMatchContextStore overwrites this on every update with Unity's real time since
        /// startup, in seconds.
        /// </summary>
        public double capturedAt;
    }
}
