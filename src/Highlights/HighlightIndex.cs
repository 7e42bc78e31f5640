/*
 * Serializable container for the stored highlight records, with a schema version and creation and
 * update times. Construction sets both times to the current UTC time in round-trip "o" format and
 * leaves the sync time empty.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights
{
    [Serializable]
    public class HighlightIndex
    {
        public int schemaVersion = 1;
        public string createdUtc;
        public string updatedUtc;
        public string lastServerSyncUtc;
        public List<HighlightRecord> records = new List<HighlightRecord>();

        public HighlightIndex()
        {
            string now = DateTime.UtcNow.ToString("o");
            createdUtc = now;
            updatedUtc = now;
            lastServerSyncUtc = string.Empty;
        }
    }
}
