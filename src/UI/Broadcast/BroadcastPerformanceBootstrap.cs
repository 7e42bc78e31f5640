/*
 * On Awake, disables vsync, sets the frame rate to targetFps clamped to 10 through 60, keeps the
 * app running in the background, and resets the audio configuration when its sample rate differs
 * from the preferred one.
 */
using UnityEngine;

namespace JalriTor.UI.Broadcast
{
    public class BroadcastPerformanceBootstrap : MonoBehaviour
    {
        [SerializeField] private int targetFps = 20;
        [SerializeField] private int preferredSampleRate = 48000;

        private void Awake()
        {
            QualitySettings.vSyncCount = 0;
            // Unity honors targetFrameRate only with vSyncCount at 0; a targetFps of 5 becomes 10.
            Application.targetFrameRate = Mathf.Clamp(targetFps, 10, 60);
            Application.runInBackground = true;

            try
            {
                var cfg = AudioSettings.GetConfiguration();
                // A non-positive preferredSampleRate skips the reset; an exception from the audio
                // reset is logged as a warning and not rethrown.
                if (preferredSampleRate > 0 && cfg.sampleRate != preferredSampleRate)
                {
                    cfg.sampleRate = preferredSampleRate;
                    AudioSettings.Reset(cfg);
                    Debug.Log($"[BroadcastPerformanceBootstrap] Audio sample rate reset to {cfg.sampleRate} Hz.");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[BroadcastPerformanceBootstrap] Failed to reset audio sample rate: " + ex.Message);
            }
        }
    }
}
