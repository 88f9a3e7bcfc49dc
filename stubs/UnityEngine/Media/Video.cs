// Stand-in for UnityEngine.Video (VideoPlayer without decoding: prepare/frame events only): see the README.md at the repository root.
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoSource { VideoClip, Url }

    /// <summary>
    /// VideoClip has no members in this stub, unlike Unity's VideoClip, which exposes clip data
    /// such as its length and frame count.
    /// </summary>
    public sealed class VideoClip : Object { }

    /// <summary>No decoding: Prepare() succeeds on a later frame when the url names an existing file (or a clip is set),
    /// except that an empty or removed file raises errorReceived instead; while playing with sendFrameReadyEvents, frameReady is
    /// raised once a frame.</summary>
    public sealed class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted;
        public event FrameReadyEventHandler frameReady;
        public event ErrorEventHandler errorReceived;

        string address;
        VideoClip videoClip;
        int preparingSince = -1, playingSince = -1;
        long frameIndex;

        public VideoSource source { get; set; }
        public string url { get => address; set { address = value; source = VideoSource.Url; } }
        public VideoClip clip { get => videoClip; set { videoClip = value; source = VideoSource.VideoClip; } }
        /// <summary>
        /// This stub only stores playOnAwake and nothing reads it, unlike Unity, where true starts
        /// playback when the component awakes.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        string FilePath => address.StartsWith("file://") ? address.Substring(7) : address;

        bool SourceExists()
        {
            if (source == VideoSource.VideoClip) return videoClip != null;
            return !string.IsNullOrEmpty(address) && File.Exists(FilePath);
        }

        public void Prepare()
        {
            if (!isPrepared && preparingSince < 0 && SourceExists()) preparingSince = Time.frameCount;
        }

        public void Play()
        {
            if (isPlaying) return;
            if (!isPrepared) { Prepare(); if (preparingSince < 0) return; }
            isPlaying = true;
            playingSince = Time.frameCount;
        }

        public void Pause() => isPlaying = false;

        public void Stop() { isPlaying = false; isPrepared = false; preparingSince = -1; frameIndex = 0; }

        void Update()
        {
            if (preparingSince >= 0 && Time.frameCount > preparingSince)
            {
                preparingSince = -1;
                if (source == VideoSource.Url && (!File.Exists(FilePath) || new FileInfo(FilePath).Length == 0))
                {
                    isPlaying = false;
                    errorReceived?.Invoke(this, "Cannot read file " + address);
                    return;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
            }
            if (isPlaying && isPrepared && Time.frameCount > playingSince)
            {
                long idx = frameIndex++;
                if (sendFrameReadyEvents) frameReady?.Invoke(this, idx);
            }
        }
    }
}
