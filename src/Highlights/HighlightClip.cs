/*
 * Serializable data for one clip: its source file and thumbnail, event, team, player and score
 * details, and its start and end seconds and duration. The tags list starts empty rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights
{
    [Serializable]
    public class HighlightClip
    {
        public string id;
        public string filePath;
        public string eventType;
        public string title;
        public string description;
        public string thumbnailPath;
        public string teamName;
        public string playerName;
        public string bowlerName;
        public int innings;
        public int score;
        public int wickets;
        public float overs;
        public double createdAt;

        public double clipStartSeconds;
        public double clipEndSeconds;
        public double durationSeconds;

        public List<string> tags = new List<string>();
    }
}
