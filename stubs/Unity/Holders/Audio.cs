// Stand-in for Unity's audio: nothing is heard; AudioSource keeps its clip, volume and playing
// state in game time, and records every sound started in AudioSource.History.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public sealed class AudioClip : Object
    {
        private int _samples;
        private int _frequency;

        private AudioClip()
        {
        }

        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        // Host call (real API): makes a silent clip of lengthSamples samples at frequency Hz.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _samples = lengthSamples, _frequency = frequency };
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        // One sound started: by Play, PlayOneShot or PlayClipAtPoint.
        public sealed record Played(string Source, string Clip, float Volume, float Time);

        // Host side: every sound started, oldest first (kept to the last MaxHistory).
        public static readonly List<Played> History = new List<Played>();
        public const int MaxHistory = 1000;

        [SerializeField] private AudioClip _clip;
        [SerializeField] private float _volume = 1f;
        [SerializeField] private float _spatialBlend;

        // Playback: the position _offset was reached at game time _startedAt.
        private bool _playing;
        private bool _paused;
        private float _offset;
        private float _startedAt;

        // A new clip stops what was playing, as in Unity.
        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (!ReferenceEquals(value, _clip))
                {
                    Stop();
                }
                _clip = value;
            }
        }

        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        [field: SerializeField] public float dopplerLevel { get; set; } = 1f;
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => CheckEnd();

        // Playback position in seconds.
        public float time
        {
            get
            {
                if (!CheckEnd())
                {
                    return _offset;
                }
                float t = _offset + (Time.time - _startedAt);
                float len = _clip != null ? _clip.length : 0f;
                return loop && len > 0f ? t % len : Mathf.Min(t, len);
            }
            set
            {
                float len = _clip != null ? _clip.length : 0f;
                _offset = Mathf.Clamp(value, 0f, len);
                _startedAt = Time.time;
            }
        }

        public void Play()
        {
            if (_clip == null || !isActiveAndEnabled)
            {
                return;
            }
            if (_playing)
            {
                _offset = 0f;
            }
            _playing = true;
            _paused = false;
            _startedAt = Time.time;
            Record(name, _clip, _volume);
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _offset = 0f;
        }

        public void Pause()
        {
            if (isPlaying)
            {
                _offset = time;
                _playing = false;
                _paused = true;
            }
        }

        public void UnPause()
        {
            if (_paused && isActiveAndEnabled)
            {
                _paused = false;
                _playing = true;
                _startedAt = Time.time;
            }
        }

        // A one-shot mixes over whatever plays; it does not change clip or isPlaying.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled)
            {
                return;
            }
            Record(name, clip, _volume * volumeScale);
        }

        // As Unity: a temporary "One shot audio" object at the point, destroyed when the clip ends.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null)
            {
                return;
            }
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length);
        }

        private static void Record(string source, AudioClip clip, float volume)
        {
            if (History.Count >= MaxHistory)
            {
                History.RemoveAt(0);
            }
            History.Add(new Played(source, clip.name, volume, Time.time));
        }

        // A clip that is not looping stops once it has played to its end; returns whether it plays.
        private bool CheckEnd()
        {
            if (_playing && !loop && (_clip == null || _offset + (Time.time - _startedAt) >= _clip.length))
            {
                _playing = false;
                _offset = 0f;
            }
            return _playing;
        }

        private void OnEnable()
        {
            if (playOnAwake && _clip != null)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
