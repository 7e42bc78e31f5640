/*
 * Keeps an in-memory list of recorded segments sorted by start time, and answers which segments
 * touch a time window. Segments are added one at a time, pruned by file existence or end time, and
 * read back either whole or per window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalriTor.Highlights
{
    [Serializable]
    public class SegmentInfo
    {
        public string filePath;
        public double startTime;
        public double endTime;
        public double duration;
    }

    public class SegmentIndexService
    {
        private readonly List<SegmentInfo> _segments = new List<SegmentInfo>();

        public IReadOnlyList<SegmentInfo> Segments => _segments;

        public void AddSegment(SegmentInfo segment)
        {
            // Null segments and segments without a path are dropped silently, so every stored
            // entry has a filePath that RemoveMissingFiles can test.
            if (segment == null || string.IsNullOrWhiteSpace(segment.filePath))
                return;

            _segments.Add(segment);
            // Re-sorting after each add keeps the list ordered by startTime. List.Sort is not
            // stable, so segments with equal start times may swap places.
            _segments.Sort((a, b) => a.startTime.CompareTo(b.startTime));
        }

        public void RemoveMissingFiles(Func<string, bool> fileExists)
        {
            _segments.RemoveAll(s => !fileExists(s.filePath));
        }

        public void RemoveExpired(double cutoffTime)
        {
            // A segment survives while its end is at or after the cutoff. With a cutoff of 100, a
            // segment ending at 99.9 is removed and one ending at 100 stays.
            _segments.RemoveAll(s => s.endTime < cutoffTime);
        }

        public List<SegmentInfo> GetSegmentsForRange(double startTime, double endTime)
        {
            // The window is widened by 0.35 on each side. For a range of 10–20, a segment ending
            // at 9.7 (above 9.65) or starting at 20.3 (below 20.35) is still returned.
            return _segments
                .Where(s => s.endTime > startTime - 0.35 && s.startTime < endTime + 0.35)
                .OrderBy(s => s.startTime)
                .ToList();
        }

        public void Clear()
        {
            _segments.Clear();
        }
    }
}
