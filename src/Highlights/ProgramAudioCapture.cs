using UnityEngine;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Optional helper for taking the program audio Unity is outputting.
    ///
    /// Attach this component to the same GameObject that hosts your Unity AudioSource.
    /// While capture is enabled, it writes the samples from OnAudioFilterRead into the
    /// FfmpegAudioPipeWriter.
    /// </summary>
    public class ProgramAudioCapture : MonoBehaviour
    {
        private FfmpegAudioPipeWriter _audioWriter;
        private bool _captureEnabled;

        /// <summary>
        /// Capture stays silent until a writer is supplied here and SetCaptureEnabled(true) is
        /// called.
        /// </summary>
        public void Initialize(FfmpegAudioPipeWriter audioWriter)
        {
            _audioWriter = audioWriter;
        }

        public void SetCaptureEnabled(bool enabled) => _captureEnabled = enabled;

        /// <summary>
        /// Unity calls this on the audio thread with interleaved samples for this object's audio;
        /// it returns early so disabled capture or a stopped writer drops the buffer instead of
        /// writing it.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // IsRunning is checked per buffer because the writer can stop between enable and the
            // next callback.
            if (!_captureEnabled || _audioWriter == null || !_audioWriter.IsRunning)
                return;

            _audioWriter.WriteSamples(data, channels);
        }
    }
}
