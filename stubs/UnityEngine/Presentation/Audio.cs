// Stand-in for Unity's UnityEngine.AudioClip and AudioSource: a clip is a name and a length
// (samples / frequency); a source plays its clip on the simulated clock, so isPlaying is true
// from Play until the clip's length has passed (for ever when looping) and false once the
// source is stopped, disabled or inactive. No sound is made. The stand-in-only static event
// AudioSource.Played tells the host which clip started where.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        int _samples;
        int _channels;
        int _frequency;

        AudioClip() { }

        public int samples => _samples;
        public int channels => _channels;
        public int frequency => _frequency;

        /// <summary>Length in seconds.</summary>
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) { throw new ArgumentException("Length of created clip must be larger than 0"); }
            if (channels <= 0) { throw new ArgumentException("Number of channels in created clip must be greater than 0"); }
            if (frequency <= 0) { throw new ArgumentException("Frequency in created clip must be greater than 0"); }
            return new AudioClip { name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        float _volume = 1f;
        float _pitch = 1f;
        bool _playing;
        bool _paused;
        float _startTime;
        float _pausedAt;

        /// <summary>Stand-in only: raised whenever a source starts a clip (Play, PlayOneShot, PlayClipAtPoint).</summary>
        public static event Action<AudioSource, AudioClip> Played;

        public AudioClip clip
        {
            get => _clip;
            set
            {
                _clip = value;
                _playing = false;
            }
        }

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => _pitch;
            set => _pitch = Mathf.Clamp(value, -3f, 3f);
        }

        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>Seconds into the clip.</summary>
        public float time
        {
            get
            {
                if (!_playing || _clip == null) { return 0f; }
                float t = (_paused ? _pausedAt : Time.time - _startTime) * Math.Abs(_pitch);
                return loop && _clip.length > 0f ? t % _clip.length : Math.Min(t, _clip.length);
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!_playing || _paused || _clip == null || !enabled || !gameObject.activeInHierarchy) { return false; }
                if (loop) { return true; }
                return (Time.time - _startTime) * Math.Abs(_pitch) < _clip.length;
            }
        }

        // Disabling stops the source; enabling starts a play-on-awake source, as in Unity.
        internal override void OnEnabledChanged()
        {
            if (!enabled) { _playing = false; }
            else if (playOnAwake && _clip != null && gameObject.activeInHierarchy) { Play(); }
        }

        public void Play()
        {
            if (_clip == null) { return; }
            _playing = true;
            _paused = false;
            _startTime = Time.time;
            Played?.Invoke(this, _clip);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>Plays a clip over whatever plays now; it does not change clip or isPlaying.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { throw new ArgumentNullException(nameof(clip)); }
            if (!enabled || !gameObject.activeInHierarchy) { return; }
            Played?.Invoke(this, clip);
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
        }

        public void Pause()
        {
            if (!_playing || _paused) { return; }
            _paused = true;
            _pausedAt = Time.time - _startTime;
        }

        public void UnPause()
        {
            if (!_paused) { return; }
            _paused = false;
            _startTime = Time.time - _pausedAt;
        }

        /// <summary>Plays a clip from a temporary "One shot audio" object that removes itself when the clip ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) { return; }
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.clip = clip;
            src.volume = volume;
            src.spatialBlend = 1f;
            src.Play();
            Object.Destroy(go, clip.length);
        }
    }
}
