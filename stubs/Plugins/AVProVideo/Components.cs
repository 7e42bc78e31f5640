// Stand-ins for the AVPro Video plug-in's AudioOutput, DisplayUGUI and ResolveToRenderTexture
// components: they hold the player they are bound to. Nothing is heard or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace RenderHeads.Media.AVProVideo
{
    public class AudioOutput : MonoBehaviour
    {
        private AudioSource _audioSource;

        public MediaPlayer Player { get; set; }

        public void SetAudioSource(AudioSource source)
        {
            _audioSource = source;
        }
    }

    public class DisplayUGUI : MaskableGraphic
    {
        public MediaPlayer CurrentMediaPlayer { get; set; }

        public MediaPlayer Player
        {
            get => CurrentMediaPlayer;
            set => CurrentMediaPlayer = value;
        }
    }

    public class ResolveToRenderTexture : MonoBehaviour
    {
        public MediaPlayer MediaPlayer { get; set; }
    }
}
