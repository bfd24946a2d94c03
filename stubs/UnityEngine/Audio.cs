// Stand-in for the game's Unity audio: clips keep their samples, sources keep what they
// are told to play. No sound is played.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        // What the last PlayOneShot was given.
        public AudioClip oneShotClip { get; private set; }
        public float oneShotVolume { get; private set; }

        /// <summary>
        /// In this stub, isPlaying stays true until Stop, even for a clip that does not loop,
        /// unlike Unity, where it turns false once the clip ends.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            oneShotClip = clip;
            oneShotVolume = volumeScale;
        }
    }
}
