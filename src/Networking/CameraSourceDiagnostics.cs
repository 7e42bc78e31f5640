/*
 * Builds a troubleshooting hint about firewall and local-network reachability for camera sources
 * given as rtsp, http or https URLs, and appends it to an error message when it applies.
 */
using System;

namespace JalriTor.Networking
{
    public static class CameraSourceDiagnostics
    {
        public static string BuildHint(string sourceUrl)
        {
            if (string.IsNullOrWhiteSpace(sourceUrl))
            {
                return string.Empty;
            }

            // The scheme check ignores case. Any other scheme, or a bare address with no scheme,
            // gets no hint.
            if (sourceUrl.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
                sourceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                sourceUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return "Check Windows Firewall/private-network access for the app and verify the camera stream is reachable on the local network.";
            }

            return string.Empty;
        }

        /// <summary>
        /// With no hint, a null message becomes an empty string. With a hint, the message and hint
        /// are joined by one space, or the hint is returned alone if the message is blank.
        /// </summary>
        public static string AppendHint(string message, string sourceUrl)
        {
            string hint = BuildHint(sourceUrl);
            if (string.IsNullOrWhiteSpace(hint))
            {
                return message ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(message) ? hint : message + " " + hint;
        }
    }
}
