// Stand-in for Unity's UnityEngine.AudioClip and AudioSource: a clip is a name and a length
// (samples / frequency); a source holds its clip and volume. No sound is made.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        int _samples;
        int _frequency;

        AudioClip() { }

        /// <summary>Length in seconds.</summary>
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) { throw new ArgumentException("Length of created clip must be larger than 0"); }
            if (channels <= 0) { throw new ArgumentException("Number of channels in created clip must be greater than 0"); }
            if (frequency <= 0) { throw new ArgumentException("Frequency in created clip must be greater than 0"); }
            return new AudioClip { name = name, _samples = lengthSamples, _frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        float _volume = 1f;

        public AudioClip clip
        {
            get => _clip;
            set => _clip = value;
        }

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public void Play()
        {
        }
    }
}
