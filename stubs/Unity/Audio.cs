// Stand-in for Unity's audio: AudioClip keeps its real samples (Create, SetData, GetData); an
// AudioSource keeps its settings and its playing state, which the game reads back (a clip that is
// not looped stops by itself once its length, divided by the pitch, has passed in unscaled time;
// disabling the source stops it); AudioListener only marks where the ears are. No sound is output.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples from sample offsetSamples on.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>Reads interleaved samples from sample offsetSamples on.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioSource : Behaviour
    {
        bool _playing;
        // Unscaled time at which the clip's start would have played, and when one-shots end.
        float _startedAt, _oneShotsEnd;
        float _pausedAt = -1f;
        float _position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }

        /// <summary>Whether the clip (or a one-shot) is sounding now.</summary>
        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                if (Time.unscaledTime < _oneShotsEnd) return true;
                if (!_playing || _pausedAt >= 0f || clip == null) return false;
                return loop || Elapsed() < clip.length;
            }
        }

        /// <summary>The play position, in seconds.</summary>
        public float time
        {
            get
            {
                if (clip == null || clip.length <= 0f) return 0f;
                if (!_playing) return _position;
                float t = Elapsed();
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set
            {
                _position = value;
                _startedAt = Time.unscaledTime - value / Math.Max(Math.Abs(pitch), 0.01f);
            }
        }

        /// <summary>The play position, in samples.</summary>
        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set => time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f;
        }

        public void Play()
        {
            _playing = true;
            _pausedAt = -1f;
            _startedAt = Time.unscaledTime - _position / Math.Max(Math.Abs(pitch), 0.01f);
            _position = 0f;
        }

        public void Stop()
        {
            _playing = false;
            _pausedAt = -1f;
            _position = 0f;
            _oneShotsEnd = 0f;
        }

        public void Pause()
        {
            if (_playing && _pausedAt < 0f) _pausedAt = Time.unscaledTime;
        }

        public void UnPause()
        {
            if (_pausedAt < 0f) return;
            _startedAt += Time.unscaledTime - _pausedAt;
            _pausedAt = -1f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            _oneShotsEnd = Math.Max(_oneShotsEnd, Time.unscaledTime + Duration(clip));
        }

        void OnDisable() => Stop();

        // Seconds of clip played since Play, at the current pitch.
        float Elapsed() => ((_pausedAt >= 0f ? _pausedAt : Time.unscaledTime) - _startedAt) * Math.Abs(pitch);

        float Duration(AudioClip c) => c.length / Math.Max(Math.Abs(pitch), 0.01f);
    }

    /// <summary>Where the ears are; no sound is output.</summary>
    public partial class AudioListener : Behaviour { }
}
