/*
 * Serializable record of whether a stream was active, with its broadcast and stream IDs, URLs and
 * start time in UTC ticks.
 */
using System;
using UnityEngine;

namespace JalriTor.UI.Broadcast
{
    [Serializable]
    public class BroadcastRecoveryState
    {
        public bool hadActiveStream;
        public string broadcastId;
        public string streamId;
        public string watchUrl;
        public string shortUrl;
        public string rtmpsUrl;
        public long startedUtcTicks;
    }
}
