// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): PCM audio clips, sources that track playback time, mixer groups.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }
    public enum AudioType { UNKNOWN = 0, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    /// <summary>
    /// Unity's AudioDataLoadState also has Loading and Failed, but in this stub a clip's loadState
    /// is always Loaded.
    /// </summary>
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2 }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new System.ArgumentException("Length, channels and frequency of a created clip must be larger than 0");
            // In this stub the stream argument is ignored, and Unity's Create overloads that take
            // PCM reader callbacks are absent.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[(long)lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, true);

        private bool Copy(float[] data, int offsetSamples, bool write)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            long start = (long)offsetSamples * channels, n = System.Math.Min(data.Length, _data.Length - start);
            if (write) System.Array.Copy(data, 0, _data, start, n);
            else System.Array.Copy(_data, start, data, 0, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>
        /// Unity exposes the playback position as AudioSource.time, but this stub has no public
        /// property for the _time it tracks.
        /// </summary>
        private float _volume = 1f, _spatialBlend, _time;
        private bool _playing;
        private float[] _oneShots = new float[0];

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool ignoreListenerPause { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => isActiveAndEnabled && ((_playing && clip != null) || _oneShots.Length > 0);

        private bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        public void Play()
        {
            if (!CanPlay()) return;
            _playing = clip != null;
            _time = 0f;
        }

        public void Stop()
        {
            _playing = false;
            _time = 0f;
            _oneShots = new float[0];
        }

        /// <summary>
        /// In this stub volumeScale is ignored and only the clip's length is counted down, while
        /// Unity plays the clip at volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) throw new System.NullReferenceException("The AudioClip passed to PlayOneShot is null.");
            if (!CanPlay()) return;
            _oneShots = new List<float>(_oneShots) { clip.length }.ToArray();
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        private void OnDisable() => Stop();

        private void Update()
        {
            float dt = Time.unscaledDeltaTime * Mathf.Abs(pitch);
            if (_playing && clip != null && (_time += dt) >= clip.length)
            {
                _playing = loop && clip.length > 0f;
                _time = _playing ? _time % clip.length : 0f;
            }
            if (_oneShots.Length > 0) _oneShots = System.Array.FindAll(System.Array.ConvertAll(_oneShots, s => s - dt), s => s > 0f);
        }
    }
}
