/*
 * Stand-in for the Unity engine's audio: AudioSource, AudioClip, AudioListener and mixer groups,
 * with no device. Each frame the engine "pulls" audio as Unity's audio thread would: for every
 * playing source on an active object, OnAudioFilterRead(float[] data, 2) runs on the behaviours
 * of its GameObject with a stereo block as long as the frame at 48 kHz.
 */
using System;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>Sound data: a length in samples at a rate.</summary>
    public sealed class AudioClip : Object
    {
        /// <summary>Samples per channel.</summary>
        public int samples { get; private set; }
        /// <summary>Channel count.</summary>
        public int channels { get; private set; }
        /// <summary>Sample rate in Hz.</summary>
        public int frequency { get; private set; }
        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>Makes a silent clip.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    /// <summary>Plays a clip; filter callbacks on its object receive its audio.</summary>
    public class AudioSource : Behaviour
    {
        /// <summary>Output rate of the engine's audio pull.</summary>
        internal const int OutputRate = 48000;

        /// <summary>The clip played.</summary>
        public AudioClip clip { get; set; }
        /// <summary>True between Play (with a clip) and Stop or the clip's end.</summary>
        public bool isPlaying { get; private set; }
        /// <summary>Playback position in seconds.</summary>
        public float time { get; set; }
        /// <summary>Restart at the end of the clip.</summary>
        public bool loop { get; set; }
        /// <summary>Play when the object wakes (kept only).</summary>
        public bool playOnAwake { get; set; } = true;
        /// <summary>0 = 2D, 1 = 3D.</summary>
        public float spatialBlend { get; set; }
        /// <summary>Volume 0..1.</summary>
        public float volume { get; set; } = 1f;
        /// <summary>Priority 0 (highest) .. 256.</summary>
        public int priority { get; set; } = 128;
        /// <summary>Keeps playing while the listener is paused.</summary>
        public bool ignoreListenerPause { get; set; }
        /// <summary>Silenced output.</summary>
        public bool mute { get; set; }
        /// <summary>Mixer group the output is routed to.</summary>
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Starts playing the clip from the start (nothing without a clip).</summary>
        public void Play()
        {
            isPlaying = clip != null;
            time = 0f;
        }

        /// <summary>Stops playing.</summary>
        public void Stop() => isPlaying = false;

        /// <summary>Runs the filter callbacks of every playing source for a frame of dt real seconds, then advances it.</summary>
        internal static void Pull(float dt)
        {
            int frames = (int)Math.Round(dt * OutputRate);
            foreach (AudioSource s in Engine.FindAll(typeof(AudioSource)).ToArray())
            {
                if (!s.isActiveAndEnabled || !s.isPlaying || frames <= 0)
                {
                    continue;
                }

                var data = new float[frames * 2];
                foreach (var b in s.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (b.isActiveAndEnabled)
                    {
                        Engine.Call(b, "OnAudioFilterRead", data, 2);
                    }
                }

                s.time += dt;
                if (s.clip == null || s.time >= s.clip.length)
                {
                    s.time = s.loop && s.clip != null && s.clip.length > 0f ? s.time % s.clip.length : 0f;
                    s.isPlaying = s.loop && s.clip != null;
                }
            }
        }
    }

    /// <summary>The ears of the scene.</summary>
    public class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A group of an audio mixer.</summary>
    public class AudioMixerGroup : Object
    {
    }
}
