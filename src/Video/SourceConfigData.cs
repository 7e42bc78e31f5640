/*
 * Serializable saved-source settings: entries of display name, URL and label, plus the index of
 * the selected entry in that list.
 */
using UnityEngine;

namespace JalriTor.Video
{
    [System.Serializable]
    public class SavedSourceEntry
    {
        public string displayName;
        public string url;
        public string sourceLabel;
    }

    [System.Serializable]
    public class SourceConfigData
    {
        public int selectedIndex = 0;
        public System.Collections.Generic.List<SavedSourceEntry> sources = new System.Collections.Generic.List<SavedSourceEntry>();
    }
}
