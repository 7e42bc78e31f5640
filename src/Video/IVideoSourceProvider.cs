using UnityEngine;

namespace JalriTor.Video
{
    /// <summary>
    /// A live video source (camera stream or file) that the broadcast, PTZ and program output
    /// pages read and switch.
    /// </summary>
    public interface IVideoSourceProvider
    {
        bool IsSourceReady { get; }
        bool IsPlaying { get; }
        bool IsSwitching { get; }
        string SourceName { get; }
        string SourceUrl { get; }
        string LastError { get; }
        Texture PreviewTexture { get; }

        event System.Action OnSourceReady;
        event System.Action<string> OnSourceError;
        event System.Action<bool> OnPlayingStateChanged;

        void SetSource(string url, bool autoStart = true);
        void StartSource();
    }
}
