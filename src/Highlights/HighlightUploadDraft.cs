/*
 * Serializable data holder for an upload's title, description and privacy status.
 */
using System;

namespace JalriTor.Highlights
{
    [Serializable]
    public class HighlightUploadDraft
    {
        public string title;
        public string description;
        public string privacyStatus;
    }
}
