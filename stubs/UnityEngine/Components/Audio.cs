// Stand-in for UnityEngine.AudioSource and AudioClip: values kept, playback tracked by the clip's length; no sound.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_StartTime;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;

        // Playing from Play() until a non-looping clip has run its length (unscaled time, like audio).
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null || !enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
                if (loop || pitch == 0f) return true;
                return Time.unscaledTime - m_StartTime < clip.length / System.Math.Abs(pitch);
            }
        }

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_StartTime = Time.unscaledTime;
        }

        public void Stop() { m_Playing = false; }

        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
