// Stand-in for Unity's audio (AudioSource keeps time without sound; AudioClip length decoded from the file): see the README.md at the repository root.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        internal static AudioClip Make(string name, float length) => new AudioClip { name = name, length = length };

        /// <summary>The length in seconds of WAV (header), OGG Vorbis (NVorbis) or MP3 (NLayer) data; -1 if undecodable.</summary>
        internal static float DecodeLength(byte[] data, AudioType type)
        {
            try
            {
                bool riff = Tag(data, 0, "RIFF") && Tag(data, 8, "WAVE"), ogg = Tag(data, 0, "OggS");
                if (riff || (type == AudioType.WAV && !ogg)) return Wav(data);
                if (ogg || type == AudioType.OGGVORBIS)
                {
                    using var r = new NVorbis.VorbisReader(new MemoryStream(data), true);
                    return r.SampleRate > 0 && r.TotalSamples > 0 ? (float)r.TotalSamples / r.SampleRate : -1f;
                }
                using var mp3 = new NLayer.MpegFile(new MemoryStream(data));
                double secs = mp3.Duration.TotalSeconds;
                return secs > 0 ? (float)secs : -1f;
            }
            catch (Exception) { return -1f; }
        }

        static bool Tag(byte[] d, int at, string tag) => d.Length >= at + 4 && Encoding.ASCII.GetString(d, at, 4) == tag;

        static float Wav(byte[] d)
        {
            int rate = 0, block = 0;
            for (int at = 12; at + 8 <= d.Length;)
            {
                string id = Encoding.ASCII.GetString(d, at, 4);
                int size = BitConverter.ToInt32(d, at + 4);
                if (id == "fmt ")
                {
                    rate = BitConverter.ToInt32(d, at + 12); block = BitConverter.ToInt16(d, at + 20);
                }
                else if (id == "data" && block > 0 && rate > 0)
                    return (float)((size < 0 ? d.Length - at - 8 : Math.Min(size, d.Length - at - 8)) / block) / rate;
                if (size < 0) break;
                at += 8 + size + (size & 1);
            }
            return -1f;
        }
    }

    /// <summary>Plays nothing: while playing, time advances by Time.deltaTime each frame and stops at clip.length.</summary>
    public class AudioSource : MonoBehaviour
    {
        bool paused;
        float position;
        AudioClip current;
        public AudioClip clip { get => current; set { Stop(); current = value; } }
        public bool isPlaying { get; private set; }
        public float time
        {
            get => position;
            set => position = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }

        public void Play() { if (clip == null) return; if (isPlaying || paused) position = 0f; paused = false; isPlaying = true; }
        public void Pause() { if (isPlaying) { isPlaying = false; paused = true; } }
        public void UnPause() { if (paused) { paused = false; isPlaying = true; } }
        public void Stop() { isPlaying = false; paused = false; position = 0f; }

        void Update()
        {
            if (!isPlaying || clip == null) return;
            // Time.deltaTime follows Time.timeScale, so this clock slows or stops with it, while
            // Unity's playback runs on regardless; there is no looping either.
            position += Time.deltaTime;
            if (position >= clip.length) Stop();
        }
    }
}
