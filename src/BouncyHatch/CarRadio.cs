/*
 * Plays a decoded song through Unity's audio filter callback on a borrowed looping AudioSource,
 * replacing whatever that source would have output. Main-thread calls such as SetSong, Seek,
 * SetMix and EnsureCarrier only write fields. The audio thread reads those fields once per block
 * in OnAudioFilterRead, and pending seeks and the frame counter cross between threads through
 * Interlocked operations. Update compares frames rendered against real time to find the output
 * rate. SetMix then uses that rate for the resampling ratio and the filter coefficient, so SetMix
 * must be called again after the rate locks or the song changes for pitch and muffle to follow.
 */
using System;
using System.Threading;
using BepInEx.Logging;
using Sounds.SplitScreenAudio;
using UnityEngine;

namespace SlipSkidGauntlet.BouncyHatch
{
    /// <summary>
    /// Music from the car, sample accurate.
    /// 
    /// A decoded song is rendered in OnAudioFilterRead on the audio thread from a persistent
    /// play-head and written over the carrier's clip data.
    /// 
    /// The carrier is a looping AudioSource on this object. It borrows any playing clip longer
    /// than one second, ignores listener pause and is routed to the game's music mixer group
    /// when one is found. Gain is applied here instead of through the source's volume.
    /// 
    /// The output rate is measured once and locked to the nearest common rate. Gain and pan are
    /// smoothed across each block so changes don't pop, and a one-pole lowpass muffles the sound.
    /// </summary>
    public sealed class CarRadio : MonoBehaviour
    {
        /// <summary>
        /// Queues a play-head reset before the swap, then the start position; the audio thread
        /// applies them at its next block, so a block of the old song can't undo the reset.
        /// </summary>
        internal void SetSong(DecodedSong song, double startSeconds)
        {
            Interlocked.Exchange(ref _seekTo, 0);
            _song = song;
            Seek(startSeconds);
        }
        public bool HasSong => _song != null;

        /// <summary>Seek into the song; the audio thread picks up the new position on its next block.</summary>
        public void Seek(double seconds)
        {
            var s = _song;
            if (s == null) return;
            var len = s.Length;
            if (len <= 0) return;
            // Wraps into one song length: with a 200 s song, 450 s becomes 50 s and -5 s becomes
            // 195 s. C# % keeps the sign, which is why negatives get one length added.
            seconds %= len;
            if (seconds < 0) seconds += len;
            // Stored in song frames rather than seconds; -1 is reserved for "no pending seek", and
            // a wrapped value can never equal it.
            Interlocked.Exchange(ref _seekTo, seconds * s.SampleRate);
        }

        public void SetMix(float gain, float pan, float muffle)
        {
            _gain = Mathf.Clamp01(gain);
            _pan = Mathf.Clamp(pan, -1f, 1f);
            // Muffle 0 gives a 14 kHz cutoff and muffle 1 gives 1.4 kHz.
            var cutoff = Mathf.Lerp(14000f, 1400f, Mathf.Clamp01(muffle));
            // One-pole coefficient 1 - e^(-2π·fc/fs). For example, 1400 Hz at 48000 Hz gives about
            // 0.17, so each output sample moves 17% of the way toward the input; the 8000 floor
            // keeps alpha bounded.
            _lpAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Mathf.Max(8000, _outRate));
            var s = _song;
            // Song frames advanced per output frame, e.g. 44100 / 48000 = 0.91875. It is
            // recomputed only here.
            if (s != null) _ratio = (float)s.SampleRate / _outRate;
        }

        /// <summary>
        /// Returns false while no other source is playing a clip longer than a second, so callers
        /// retry. The borrowed clip only keeps the carrier running, since OnAudioFilterRead clears
        /// its audio.
        /// </summary>
        public bool EnsureCarrier()
        {
            if (_carrier == null)
            {
                // Reuses an AudioSource already on this object; the settings make it 2D, full
                // volume, top priority and immune to listener pause.
                _carrier = gameObject.GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
                _carrier.loop = true;
                _carrier.playOnAwake = false;
                _carrier.spatialBlend = 0f;
                _carrier.volume = 1f;
                _carrier.priority = 0;
                _carrier.ignoreListenerPause = true;
            }
            if (_carrier.clip == null)
            {
                AudioClip clip = null;
                foreach (var s in FindObjectsOfType<AudioSource>())
                {
                    if (s == null || s == _carrier) continue;
                    if (!s.isPlaying || s.clip == null || s.clip.length <= 1f) continue;
                    clip = s.clip;
                    break;
                }
                if (clip == null) return false;
                _carrier.clip = clip;
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Car radio carrier clip: {clip.name} ({clip.length:F1}s)");
            }
            if (_carrier.outputAudioMixerGroup == null)
            {
                // If the game's ambiance player is absent, the group stays unset and this lookup
                // repeats on the next call.
                var player = FindObjectOfType<SplitScreenAudioAmbiancePlayer>();
                var musicGroup = player != null ? player.musicPlayerControlledMixerGroup : null;
                if (musicGroup != null)
                {
                    _carrier.outputAudioMixerGroup = musicGroup;
                    Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Car radio routed to the game's '{musicGroup.name}' mixer group (Settings > Music controls it).");
                }
            }
            if (!_carrier.isPlaying) _carrier.Play();
            return true;
        }

        // --- measure the output mix rate once, then lock to it ---
        private static readonly int[] KnownRates = { 22050, 24000, 32000, 44100, 48000, 88200, 96000, 192000 };
        /// <summary>
        /// Negative means measurement has not started.
        /// </summary>
        private float _measureStart = -1;
        /// <summary>
        /// Assumed output rate until Update locks in the measured one.
        /// </summary>
        private int _outRate = 48000;
        private void Update()
        {
            if (_rateLocked) return;
            var frames = Interlocked.Read(ref _framesOut);
            if (frames == 0) return;
            // The first nonzero frame count starts the clock and sets the frame baseline.
            if (_measureStart < 0) { _measureStart = Time.realtimeSinceStartup; _measureFrames = frames; return; }
            var t = Time.realtimeSinceStartup - _measureStart;
            if (t < 2f) return;
            // Frames per second over at least two seconds, snapped to the nearest known rate; e.g.
            // 95,900 frames in 2.0 s gives 47,950 Hz, locked to 48000.
            double played = (frames - _measureFrames) / t;
            int best = 48000;
            double err = double.MaxValue;
            foreach (var r in KnownRates) { var e = Math.Abs(r - played); if (e < err) { err = e; best = r; } }
            _outRate = best;
            _rateLocked = true;
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Car radio: output rate measured {played:F0} Hz -> {best} Hz");
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Counted even when silent, so rate measurement works before any song is set.
            int outFrames = data.Length / Math.Max(1, channels);
            Interlocked.Add(ref _framesOut, outFrames);
            // Clearing discards the borrowed clip's audio; the song is then added into silence.
            Array.Clear(data, 0, data.Length);
            var song = _song;
            // Interpolation reads two frames, so songs with fewer than two frames stay silent.
            if (song == null || song.Frames < 2 || channels < 1) return;

            // Takes and clears any pending seek in one step, so a seek set during a block is not
            // lost.
            var seek = Interlocked.Exchange(ref _seekTo, -1);
            if (seek >= 0) _readPos = seek;

            float tgtGain = _gain, tgtPan = _pan;
            float alpha = _lpAlpha;

            // When both target and current gain are near zero, rendering is skipped but the
            // play-head keeps moving.
            if (tgtGain <= 0.0001f && _curGain <= 0.0001f)
            {
                AdvanceOnly(outFrames, song);
                return;
            }

            var samples = song.Samples;
            int sc = song.Channels;
            int len = song.Frames;
            double ratio = _ratio;
            // Per-frame steps ramp gain and pan linearly from last block's value to the new target
            // across this block.
            float gStep = (tgtGain - _curGain) / outFrames;
            float pStep = (tgtPan - _curPan) / outFrames;

            for (int f = 0; f < outFrames; f++)
            {
                // linear interpolation at the fractional read position
                int i0 = (int)_readPos;
                float fr = (float)(_readPos - i0);
                // Wrapping the second index to frame 0 makes the loop point continuous.
                int i1 = i0 + 1; if (i1 >= len) i1 = 0;
                float l0 = samples[i0 * sc] * (1f / 32768f);
                float l1 = samples[i1 * sc] * (1f / 32768f);
                // Mono songs feed the same sample to both sides.
                float r0 = sc > 1 ? samples[i0 * sc + 1] * (1f / 32768f) : l0;
                float r1 = sc > 1 ? samples[i1 * sc + 1] * (1f / 32768f) : l1;
                float left = l0 + (l1 - l0) * fr;
                float right = r0 + (r1 - r0) * fr;

                // The lowpass state carries across blocks, so filtering is continuous.
                _lpL += alpha * (left - _lpL);
                _lpR += alpha * (right - _lpR);

                _curGain += gStep;
                _curPan += pStep;
                // Constant-power pan maps pan -1..1 to 0..π/2. At pan 0 both gains are cos(π/4)·√2
                // ≈ 1; at pan -1 left is about 1.41 and right is 0.
                float ang = (_curPan + 1f) * 0.25f * Mathf.PI;
                float gl = Mathf.Cos(ang) * 1.41421f;
                float gr = Mathf.Sin(ang) * 1.41421f;

                // Mono output averages the filtered sides; with more than two channels, only the
                // first two get signal.
                if (channels == 1)
                    data[f] += (_lpL + _lpR) * 0.5f * _curGain;
                else { var o = f * channels; data[o] += _lpL * _curGain * gl; data[o + 1] += _lpR * _curGain * gr; }

                _readPos += ratio;
                // Subtracting keeps the fractional position, so looping doesn't drift.
                if (_readPos >= len) _readPos -= len;
            }
            // Snaps to the target to drop rounding accumulated by the ramp.
            _curGain = tgtGain;
            _curPan = tgtPan;
        }

        /// <summary>Advance the play-head without rendering (silent - keeps the track effectively
        /// playing in real time so an unmute is seamless).</summary>
        private void AdvanceOnly(int frames, DecodedSong song)
        {
            // Moves exactly as rendering would; e.g. 1024 frames at ratio 0.91875 advance 940.8
            // song frames.
            _readPos += frames * (double)_ratio;
            int len = song.Frames;
            if (len > 0) _readPos %= len;
        }

        /// <summary>
        /// Volatile so the audio thread sees song swaps made on the main thread.
        /// </summary>
        private volatile DecodedSong _song;
        private float _gain;
        private float _pan;
        /// <summary>
        /// A value of 1 passes input straight through until SetMix sets a cutoff.
        /// </summary>
        private float _lpAlpha = 1f;
        private double _readPos;
        /// <summary>
        /// Equals 44100 / 48000 and is used until SetMix computes the ratio.
        /// </summary>
        private float _ratio = 147f / 160f;
        /// <summary>
        /// Pending seek in song frames; -1 means none.
        /// </summary>
        private double _seekTo = -1;
        private float _curGain;
        private float _curPan;
        private float _lpL, _lpR;
        /// <summary>
        /// Written by the audio thread and read through Interlocked on the main thread.
        /// </summary>
        private long _framesOut;
        private long _measureFrames;
        private bool _rateLocked;
        private AudioSource _carrier;

        public string Diag =>
            $"song={(_song != null)} gain={_gain:F2} cur={_curGain:F2} pan={_pan:F2} pos={ReadPosSeconds:F1}s framesOut={_framesOut} carrier={(_carrier != null ? (_carrier.isPlaying ? "playing" : "stopped") + " vol=" + _carrier.volume.ToString("F2") + " mute=" + _carrier.mute : "none")}";
        /// <summary>
        /// Play-head frame divided by the song's rate; 0 with no song.
        /// </summary>
        public double ReadPosSeconds { get { var s = _song; return s != null ? _readPos / s.SampleRate : 0; } }
    }
}
