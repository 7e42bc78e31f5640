/*
 * Serializable filter selection. In the filter panel an empty string or SportType.Unknown means no
 * restriction, and sortMode starts at its enum default.
 */
using System;

namespace JalriTor.Highlights
{
    [Serializable]
    public class HighlightFilterState
    {
        public SportType sportType = SportType.Unknown;
        public string eventType = "";
        public string competitionName = "";
        public string teamQuery = "";
        public string playerQuery = "";
        public string textQuery = "";
        public bool favoritesOnly = false;
        public HighlightSortMode sortMode;
    }
}
