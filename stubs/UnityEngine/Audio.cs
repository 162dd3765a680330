// Stand-in for Unity's audio types (not Unity): AudioSource, AudioClip and AudioListener hold the values the game
// sets and play nothing.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_Data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.m_Data = new float[System.Math.Max(0, lengthSamples) * System.Math.Max(1, channels)];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data == null || offsetSamples < 0) return false;
            int start = offsetSamples * System.Math.Max(1, channels);
            int n = System.Math.Min(data.Length, m_Data.Length - start);
            if (n <= 0) return false;
            System.Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }

        /// <summary>
        /// Both bodies are empty, so no sound plays. In Unity, PlayOneShot plays the clip once at
        /// the source's volume scaled by volumeScale, and Stop halts playback; this stub does
        /// neither.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
