using UnityEngine;

namespace JalriTor.Core.Utils
{
    /// <summary>
    /// The match the pages are showing, live or finished. Kept in PlayerPrefs, so after a restart
    /// the last one set is returned; an empty id clears it.
    /// </summary>
    public static class MatchContext
    {
        private const string StorageKey = "JALRITOR_CURRENT_MATCH_ID";

        public static void SetCurrent(string matchId)
        {
            PlayerPrefs.SetString(StorageKey, matchId?.Trim() ?? string.Empty);
            PlayerPrefs.Save();
        }

        public static string GetLastOrCurrent()
        {
            return PlayerPrefs.GetString(StorageKey, string.Empty);
        }
    }
}
