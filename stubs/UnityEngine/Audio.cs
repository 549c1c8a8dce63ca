// Stand-in for Unity's audio: clips decoded for real (Ogg Vorbis through NVorbis, MP3 through
// NLayer, WAV by its header), sources whose playback advances with frame time, mixers with
// exposed float parameters, and UnityWebRequestMultimedia loading file:// URIs.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored and the clip keeps only its sample count, channels and
        /// frequency, with no sample data, unlike Unity, which gives the clip a sample buffer.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        /// <summary>Decodes a whole file; throws when the data is not valid in the given format.</summary>
        internal static AudioClip Decode(string name, byte[] data, AudioType type)
        {
            int sampleCount, rate, channelCount;
            switch (type)
            {
                case AudioType.WAV:
                    (sampleCount, rate, channelCount) = ReadWav(data);
                    break;
                case AudioType.MPEG:
                {
                    using var mp3 = new NLayer.MpegFile(new MemoryStream(data));
                    var buffer = new float[4096];
                    long total = 0;
                    int read;
                    while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0) total += read;
                    if (mp3.SampleRate <= 0 || total == 0) throw new InvalidDataException("No MPEG frames.");
                    (rate, channelCount) = (mp3.SampleRate, mp3.Channels);
                    sampleCount = (int)(total / channelCount);
                    break;
                }
                default:
                {
                    using var vorbis = new NVorbis.VorbisReader(new MemoryStream(data), false);
                    var buffer = new float[4096];
                    long total = 0;
                    int read;
                    while ((read = vorbis.ReadSamples(buffer, 0, buffer.Length)) > 0) total += read;
                    (rate, channelCount) = (vorbis.SampleRate, vorbis.Channels);
                    sampleCount = (int)(total / channelCount);
                    break;
                }
            }
            return Create(name, sampleCount, channelCount, rate, false);
        }

        private static (int samples, int rate, int channels) ReadWav(byte[] data)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
            int channels = 0, rate = 0, bits = 0;
            while (reader.BaseStream.Position + 8 <= data.Length)
            {
                string id = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    reader.ReadInt16();
                    channels = reader.ReadInt16();
                    rate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bits = reader.ReadInt16();
                    reader.BaseStream.Position += size - 16;
                }
                else if (id == "data")
                {
                    if (channels <= 0 || bits <= 0) throw new InvalidDataException("WAVE data before its format.");
                    return (size / (channels * bits / 8), rate, channels);
                }
                else reader.BaseStream.Position += size + (size & 1);
            }
            throw new InvalidDataException("WAVE file has no data.");
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Set by a sound replacement library (the sound API stand-in) to swap clips on Play.</summary>
        internal static Action<AudioSource> BeforePlay;

        public AudioClip clip;
        private float volumeValue = 1f;
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public bool loop, mute, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float position;

        public bool isPlaying => playing && !AudioListener.pause && clip != null;
        public float time
        {
            get => position;
            set => position = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }
        public int timeSamples
        {
            get => clip == null ? 0 : (int)(position * clip.frequency);
            set => position = clip == null || clip.frequency == 0 ? 0f : (float)value / clip.frequency;
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        public void Play()
        {
            BeforePlay?.Invoke(this);
            playing = true;
            paused = false;
            position = 0f;
        }

        public void Pause() { if (playing) { playing = false; paused = true; } }
        public void UnPause() { if (paused) { paused = false; playing = true; } }
        public void Stop() { playing = paused = false; position = 0f; }

        internal void Advance(float delta)
        {
            if (!isPlaying) return;
            // Playback moves by the delta that Engine.Step passes (the scaled Time.deltaTime)
            // times the absolute pitch, so timeScale 0 freezes playback and a negative pitch still
            // moves forward, unlike Unity, where audio ignores timeScale and a negative pitch
            // plays backwards.
            position += delta * Math.Abs(pitch);
            if (position < clip.length) return;
            if (loop && clip.length > 0) position %= clip.length;
            else Stop();
        }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        private readonly Dictionary<string, float> exposed = new();

        /// <summary>Host part: a mixer with its exposed parameters, in decibels.</summary>
        public static AudioMixer Create(string name, params string[] exposedParameters)
        {
            var mixer = new AudioMixer { name = name };
            foreach (var parameter in exposedParameters) mixer.exposed[parameter] = 0f;
            return mixer;
        }

        public bool GetFloat(string name, out float value) => exposed.TryGetValue(name, out value);
        public bool SetFloat(string name, float value)
        {
            if (!exposed.ContainsKey(name)) return false;
            exposed[name] = value;
            return true;
        }
    }

    public sealed class AudioMixerGroup : Object
    {
        /// <summary>
        /// Settable here, unlike Unity, where a group's mixer can only be read.
        /// </summary>
        public AudioMixer audioMixer { get; set; }
    }
}
