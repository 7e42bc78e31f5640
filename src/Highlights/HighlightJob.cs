/*
 * Serializable data record for one highlight clip: its mark time, clip window, output path, match
 * context, and finalize and retry state.
 */
using System;

namespace JalriTor.Highlights
{
    [Serializable]
    public class HighlightJob
    {
        public string id;
        public double markTime;
        public double clipStartTime;
        public double clipEndTime;
        public bool isFinalized;
        public string outputFilePath;
        public MatchContextSnapshot context;
        public int finalizeAttempts;
        public double nextRetryTime;
        public bool isAssembling;
    }
}
