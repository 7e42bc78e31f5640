/*
 * A process-wide live flag; SetLive raises OnLiveStateChanged only when the value actually
 * changes, so repeated calls with the same value are silent.
 */
using System;

namespace JalriTor.UI.Broadcast
{
    public static class BroadcastRuntime
    {
        public static bool IsLive { get; private set; }

        public static event Action<bool> OnLiveStateChanged;

        public static void SetLive(bool live)
        {
            if (IsLive == live)
                return;

            IsLive = live;
            OnLiveStateChanged?.Invoke(IsLive);
        }
    }
}
