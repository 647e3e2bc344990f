using UnityEngine;

namespace BoomLagoon.Explosives
{
    /// <summary>
    /// A full-screen flash. It can also play a one-shot sting and a looping ringing tone. The
    /// <c>Play</c> overload without a ring only flashes. The ring overload also plays a tone
    /// whose peak is the given tone volume.
    /// </summary>
    [DisallowMultipleComponent]
    public class ScreenFlash : MonoBehaviour
    {
        private static ScreenFlash _instance;

        private Color _color = Color.white;
        private float _alpha;
        private Coroutine _flashCo;
        private Coroutine _ringCo;

        /// <summary>
        /// The ringing tone, a looping source built on first use. It is routed through the game's
        /// own <c>GameAudio</c> group so the game's audio mixer applies.
        /// </summary>
        private AudioSource _toneSource;

        /// <summary>
        /// The one-shot sting's source. The sting layers over the ring rather than looping. It
        /// therefore gets its own source and leaves the ring running.
        /// </summary>
        private AudioSource _oneShotSource;

        /// <summary>
        /// The synthesized tone clip the ring loop plays, rebuilt when the pitch changes.
        /// </summary>
        private AudioClip _toneClip;
        /// <summary>
        /// -1 never matches a real request, so the first ring always builds a clip, even before the
        /// _toneClip null check.
        /// </summary>
        private float _toneClipFrequency = -1f;
        private float _ringPeak;

        private static ScreenFlash Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Hidden and never saved, so it does not appear in the hierarchy or stay
                    // behind with a scene.
                    var go = new GameObject("BoomLagoon_ScreenFlash")
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<ScreenFlash>();
                    // It starts disabled, and Play enables it while a flash runs.
                    _instance.enabled = false;
                }

                return _instance;
            }
        }

        /// <summary>
        /// Fire-and-forget a flash with the given tint and no sound.
        /// </summary>
        public static void Play(Color color, float flashDuration)
        {
            // A zero tone volume gives a zero ring peak, so BeginRing stops any tone and no
            // envelope starts.
            Play(color, flashDuration, flashDuration, 0f, 0f, 0f, null);
        }

        /// <summary>
        /// Fire-and-forget a visual flash with a ringing tone and an optional one-shot sting. The
        /// visual fades in over the first half of <paramref name="flashDuration"/> and out over the
        /// second. The ring lasts the whole <paramref name="ringDuration"/>: a fade-in to the peak,
        /// a sustain, and a fade-out. Its peak is <paramref name="toneVolume"/>.
        /// </summary>
        public static void Play(Color color, float flashDuration, float ringDuration,
            float oneShotVolume, float toneVolume, float ringFrequency, AudioClip oneShotClip)
        {
            if (flashDuration <= 0f)
                return;

            ScreenFlash inst = Instance;
            inst._color = color;
            // The ring is never shorter than the flash. For example, a flash of 1 s with a ring of
            // 0.5 s gives a ring of 1 s.
            if (ringDuration < flashDuration)
                ringDuration = flashDuration;

            // The sting only plays when there is both a clip and a volume.
            if (oneShotClip != null && oneShotVolume > 0f)
                inst.PlayOneShotClip(oneShotClip, oneShotVolume);

            // This comes before the coroutines restart, so a new flash restarts the tone at zero
            // volume under the envelope.
            inst.BeginRing(toneVolume, ringFrequency);

            if (inst._flashCo != null)
                inst.StopCoroutine(inst._flashCo);
            inst.enabled = true;
            inst._flashCo = inst.StartCoroutine(inst.FadeInOut(flashDuration));

            if (inst._ringCo != null)
                inst.StopCoroutine(inst._ringCo);
            // The ring's fade-in matches the flash's rise. For example, a 2 s flash gives the tone
            // a 1 s fade-in.
            if (inst._ringPeak > 0f)
                inst._ringCo = inst.StartCoroutine(inst.RingEnvelope(ringDuration, flashDuration * 0.5f));
        }

        /// <summary>Ramps the whole-screen alpha up to 1 and back down to 0.</summary>
        private System.Collections.IEnumerator FadeInOut(float duration)
        {
            // The floor avoids dividing by zero, and a tiny duration finishes within about two
            // frames.
            float half = Mathf.Max(0.0001f, duration * 0.5f);

            float t = 0f;
            while (t < half)
            {
                _alpha = Mathf.SmoothStep(0f, 1f, t / half);
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            _alpha = 1f;

            t = 0f;
            while (t < half)
            {
                _alpha = Mathf.SmoothStep(1f, 0f, t / half);
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            _alpha = 0f;
            _flashCo = null;
            enabled = false;
        }

        /// <summary>
        /// Fades the ringing tone in to its peak, holds it for a sustain, then fades it out over
        /// the rest of the ring duration, in unscaled time. It stops the tone at the end.
        /// </summary>
        private System.Collections.IEnumerator RingEnvelope(float ringDuration, float fadeIn)
        {
            fadeIn = Mathf.Max(0.0001f, fadeIn);
            // The length of the fade-out at the end of the ring.
            float fadeOut = Mathf.Clamp(ringDuration * 0.5f, 0.75f, 4f);
            // If the fade-in runs past ringDuration minus the fade-out, the hold is skipped and
            // the fade-out shortens to fit.
            float sustainEnd = Mathf.Max(fadeIn, ringDuration - fadeOut);

            for (float t = 0f; t < ringDuration; t += Time.unscaledDeltaTime)
            {
                float envelope;
                if (t < fadeIn)
                    envelope = Mathf.SmoothStep(0f, 1f, t / fadeIn);
                else if (t < sustainEnd)
                    envelope = 1f;
                else
                    envelope = Mathf.SmoothStep(1f, 0f, (t - sustainEnd)
                        / Mathf.Max(0.0001f, ringDuration - sustainEnd));

                if (_toneSource != null)
                    _toneSource.volume = envelope * _ringPeak;
                yield return null;
            }

            if (_toneSource != null)
                _toneSource.volume = 0f;
            StopTone();
            _ringCo = null;
        }

        /// <summary>Starts the ringing tone at the given peak, building it once per pitch.</summary>
        private void BeginRing(float peakVolume, float frequency)
        {
            // Clamped to 0..1 because AudioSource volume takes that range. A peak of 0 or below
            // counts as no ring.
            _ringPeak = Mathf.Clamp01(peakVolume);
            if (_ringPeak <= 0f)
            {
                StopTone();
                return;
            }

            EnsureToneSource(frequency);
            if (_toneSource == null)
            {
                // A zero peak makes Play skip the envelope coroutine.
                _ringPeak = 0f;
                return;
            }
            _toneSource.volume = 0f;
            if (!_toneSource.isPlaying)
                _toneSource.Play();
        }

        private void StopTone()
        {
            if (_toneSource != null && _toneSource.isPlaying)
                _toneSource.Stop();
        }

        /// <summary>
        /// Plays a layered sting on its own dedicated source, so the ring's playback is untouched.
        /// </summary>
        private void PlayOneShotClip(AudioClip clip, float volume)
        {
            EnsureOneShotSource();
            if (_oneShotSource == null)
                return;
            _oneShotSource.clip = clip;
            _oneShotSource.volume = Mathf.Clamp01(volume);
            _oneShotSource.Play();
        }

        /// <summary>
        /// Builds the sting's one-shot source the first time one is needed. It uses the same
        /// <c>GameAudio</c> group as the ring.
        /// </summary>
        private void EnsureOneShotSource()
        {
            if (_oneShotSource != null)
                return;

            _oneShotSource = gameObject.AddComponent<AudioSource>();
            _oneShotSource.playOnAwake = false;
            _oneShotSource.loop = false;
            _oneShotSource.spatialBlend = 0f;
            _oneShotSource.ignoreListenerPause = true;
            _oneShotSource.bypassEffects = true;
            _oneShotSource.bypassListenerEffects = true;
            _oneShotSource.priority = 0;
            GameAudio.Route(_oneShotSource);
        }

        /// <summary>
        /// Builds the looping ring source the first time a ring is needed. It rebuilds the clip
        /// when the pitch changes.
        /// </summary>
        private void EnsureToneSource(float frequency)
        {
            if (_toneSource == null)
            {
                _toneSource = gameObject.AddComponent<AudioSource>();
                _toneSource.playOnAwake = false;
                _toneSource.loop = true;
                _toneSource.spatialBlend = 0f;
                _toneSource.ignoreListenerPause = true;
                _toneSource.bypassEffects = true;
                _toneSource.bypassListenerEffects = true;
                _toneSource.priority = 0;
                _toneSource.volume = 0f;
                // Routed through the game's GameAudio group.
                GameAudio.Route(_toneSource);
            }

            // Approximately avoids rebuilding the 88,200-sample clip for float noise in a repeated
            // pitch.
            if (_toneClip == null || !Mathf.Approximately(_toneClipFrequency, frequency))
            {
                if (_toneClip != null) Destroy(_toneClip);
                _toneClip = BuildRingingClip(frequency);
                _toneClipFrequency = frequency;
                _toneSource.clip = _toneClip;
            }
        }

        /// <summary>
        /// Synthesizes the ringing tone as two sines 2 Hz apart. The lower one is at the clamped
        /// frequency, rounded to half a hertz. The clip is a two-second mono loop.
        /// </summary>
        private static AudioClip BuildRingingClip(float frequency)
        {
            const int sampleRate = 44100;
            // Both frequencies are multiples of half a hertz. Each therefore completes whole
            // periods in the two-second loop, and the wrap is seamless.
            const double loopSeconds = 2.0;
            int sampleCount = (int)(sampleRate * loopSeconds);

            // Clamped below the 22,050 Hz Nyquist limit of the 44.1 kHz rate.
            float safeFrequency = Mathf.Clamp(frequency, 100f, 16000f);
            // The value is counted in half hertz. For example, 1000.3 Hz becomes 2001, a low sine
            // of 1000.5 Hz.
            float fundamental = Mathf.Max(1f, Mathf.Round(safeFrequency * 2f));
            // Four half-hertz units above it, so the high sine is 2 Hz higher and the two beat
            // twice a second.
            float partial = fundamental + 4f;
            float low = fundamental * 0.5f;
            float high = partial * 0.5f;

            float[] data = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                double t = i / (double)sampleRate;
                // The peak amplitude is 0.49 + 0.11 = 0.6, so the sum never clips before the
                // source volume applies.
                double combined = System.Math.Sin(2 * System.Math.PI * low * t) * 0.49
                    + System.Math.Sin(2 * System.Math.PI * high * t) * 0.11;
                data[i] = (float)combined;
            }

            AudioClip clip = AudioClip.Create(
                "BoomLagoon_FlashbangRing",
                sampleCount, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void OnGUI()
        {
            if (_alpha <= 0f)
                return;

            Color prev = GUI.color;
            // A very negative depth draws this GUI above other OnGUI layers.
            GUI.depth = -10000;
            GUI.color = new Color(_color.r, _color.g, _color.b, _alpha);
            // This covers the whole screen in screen pixels, tinted by GUI.color, with the flash's
            // alpha.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }
    }
}
