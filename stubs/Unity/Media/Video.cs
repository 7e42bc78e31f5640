// Engine stand-in for UnityEngine.Video.VideoPlayer: a plain player that holds its url and state.
using System.IO;

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url { get; set; } = "";
        public bool isPlaying { get; private set; }
        public bool isPrepared { get; private set; }

        // Prepared when there is a source to play: a url, and for a local path an existing file.
        public void Prepare()
        {
            isPrepared = !string.IsNullOrEmpty(url) && (url.Contains("://") || File.Exists(url));
        }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
        }
    }
}
