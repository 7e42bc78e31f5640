// Stand-in for the libvlc player component (bosqmode.libvlc.VLCPlayerMono): a plain player that holds
// the URL, size and play state and puts a blank texture of that size on its RawImage while playing.
// It connects to, decodes and draws nothing.
using UnityEngine;
using UnityEngine.UI;

namespace bosqmode.libvlc
{
    /// <summary>
    /// Configure stores the mute flag, option flag and media options without using them, and
    /// RestartPlayback ignores keepLastFrame, so none of these changes anything in this stub.
    /// </summary>
    public class VLCPlayerMono : MonoBehaviour
    {
        private RawImage _target;
        private string _url = string.Empty;
        private int _width = 16;
        private int _height = 16;
        private bool _muted;
        private bool _option;
        private string[] _mediaOptions = new string[0];
        private Texture2D _texture;
        private bool _playing;
        private bool _frameShown;

        public Texture PreviewTexture => _playing ? _texture : null;
        public bool IsPlaying => _playing;
        public bool HasVisibleFrame => _playing && _frameShown;

        public void Configure(RawImage target, string url, int width, int height, bool muted, bool option, string[] mediaOptions)
        {
            _target = target;
            _url = url ?? string.Empty;
            _width = Mathf.Max(1, width);
            _height = Mathf.Max(1, height);
            _muted = muted;
            _option = option;
            _mediaOptions = mediaOptions ?? new string[0];
        }

        public void RestartPlayback(bool keepLastFrame)
        {
            StopPlayback();
            if (string.IsNullOrWhiteSpace(_url))
                return;

            if (_texture == null || _texture.width != _width || _texture.height != _height)
                _texture = new Texture2D(_width, _height);
            _playing = true;
        }

        public void StopPlayback()
        {
            _playing = false;
            _frameShown = false;
            if (_target != null && _target.texture == _texture)
                _target.texture = null;
        }

        private void Update()
        {
            if (!_playing)
                return;

            if (_target != null)
                _target.texture = _texture;
            _frameShown = true;
        }

        private void OnDestroy()
        {
            StopPlayback();
        }
    }
}
