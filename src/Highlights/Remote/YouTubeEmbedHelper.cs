/*
 * Builds a YouTube embed URL that autoplays from a whole-second offset, and formats seconds as a
 * clock string.
 */
using UnityEngine;

namespace JalriTor.Highlights.Remote
{
    public static class YouTubeEmbedHelper
    {
        public static string BuildEmbedUrl(string videoId, float startSeconds)
        {
            // Floors, then clamps at zero: 83.9 gives 83, and -2 gives 0.
            int safeStart = Mathf.Max(0, Mathf.FloorToInt(startSeconds));
            return $"https://www.youtube.com/embed/{videoId}?start={safeStart}&autoplay=1&rel=0";
        }

        public static string FormatTime(float totalSeconds)
        {
            int s = Mathf.Max(0, Mathf.FloorToInt(totalSeconds));
            // For example, 3725 seconds gives "1:02:05", and 65 seconds gives "1:05" with no hour
            // part.
            int hours = s / 3600;
            int mins = (s % 3600) / 60;
            int secs = s % 60;

            if (hours > 0)
                return $"{hours}:{mins:00}:{secs:00}";

            return $"{mins}:{secs:00}";
        }
    }
}
