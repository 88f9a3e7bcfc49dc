using UnityEngine;
using UnityEngine.Video;
using System.Collections;

/// <summary>
/// Renders uploaded 360 content (video or image) as a Unity skybox.
/// Unity handles head-tracked stereo rendering automatically.
/// Attach to a persistent GameObject in ModuleScene.
/// </summary>
public class ModuleSkybox : MonoBehaviour
{
    [SerializeField] private VideoClip videoClip;
    [SerializeField] private Texture2D imageTexture;

    [SerializeField] private SkyboxLayout layout;

    [SerializeField, Range(0f, 5f)] private float exposure = 1f;
    [SerializeField, Range(0f, 360f)] private float rotation = 0f;

    private Material skyboxMaterial;
    private VideoPlayer videoPlayer;
    private RenderTexture videoRenderTexture;
    private bool videoReady;

    void Awake()
    {
        // The material is built in Awake so it exists before Start applies the video or image.
        CreateSkyboxMaterial();

        if (videoClip != null)
            SetupVideoPlayer();
    }

    private IEnumerator Start()
    {
        // Video takes precedence. The image is used only when no clip is set.
        if (videoClip != null)
        {
            yield return StartCoroutine(PlayVideo());
        }
        else if (imageTexture != null)
        {
            ApplyTexture(imageTexture);
        }
    }

    private void CreateSkyboxMaterial()
    {
        // Unity's panoramic skybox shader renders equirectangular 360 content
        skyboxMaterial = new Material(Shader.Find("Skybox/Panoramic"));

        // Always set core skybox properties
        skyboxMaterial.SetFloat("_Mapping", 1f); // 360 sphere mapping
        skyboxMaterial.SetFloat("_ImageType", 0f); // 360 degree
        // Layout, exposure and rotation are read once here. Inspector changes made at runtime are
        // not applied.
        skyboxMaterial.SetFloat("_Layout", (float)layout);
        skyboxMaterial.SetFloat("_Exposure", exposure);
        skyboxMaterial.SetFloat("_Rotation", rotation);
    }

    private void SetupVideoPlayer()
    {
        // VideoPlayer with RenderTexture (not material target) — lets Unity's
        // GPU pipeline handle the video decode and skybox stereo rendering properly
        videoPlayer = gameObject.AddComponent<VideoPlayer>();
        videoPlayer.playOnAwake = false;
        videoPlayer.isLooping = true;
        // Late frames are dropped so playback keeps time instead of slowing down.
        videoPlayer.skipOnDrop = true;
        videoPlayer.renderMode = VideoRenderMode.RenderTexture;
        videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        videoPlayer.source = VideoSource.VideoClip;
        videoPlayer.clip = videoClip;

        // Create a fixed-size 4096x2048 RenderTexture
        videoRenderTexture = new RenderTexture(4096, 2048, 0);
        videoRenderTexture.wrapMode = TextureWrapMode.Clamp;
        videoRenderTexture.filterMode = FilterMode.Trilinear;

        videoPlayer.targetTexture = videoRenderTexture;
    }

    private void ApplyTexture(Texture texture)
    {
        skyboxMaterial.SetTexture("_MainTex", texture);
        RenderSettings.skybox = skyboxMaterial;
        // Recomputes ambient lighting from the new sky.
        DynamicGI.UpdateEnvironment();
    }

    private IEnumerator PlayVideo()
    {
        videoReady = false;

        // Listen for the first frame so we know content is ready before revealing
        videoPlayer.sendFrameReadyEvents = true;
        // There are two signals. prepareCompleted assigns the sky and starts playback; the first
        // frameReady ends the wait in PlayVideo.
        videoPlayer.frameReady += OnFirstFrameReady;
        videoPlayer.prepareCompleted += OnVideoPrepared;
        videoPlayer.Prepare();

        while (!videoReady)
        {
            yield return null;
        }
    }

    private void OnVideoPrepared(VideoPlayer vp)
    {
        // Each handler unsubscribes itself at once so it runs only once per Prepare.
        vp.prepareCompleted -= OnVideoPrepared;
        ApplyTexture(videoRenderTexture);
        vp.Play();
    }

    private void OnFirstFrameReady(VideoPlayer vp, long frameIdx)
    {
        vp.frameReady -= OnFirstFrameReady;
        vp.sendFrameReadyEvents = false;
        videoReady = true;
    }

    private void OnDestroy()
    {
        if (videoPlayer != null)
        {
            videoPlayer.frameReady -= OnFirstFrameReady;
            videoPlayer.prepareCompleted -= OnVideoPrepared;
            if (videoPlayer.isPlaying)
                videoPlayer.Stop();
        }

        if (videoRenderTexture != null)
        {
            // Release frees the GPU memory. Destroy removes the object, since textures created at
            // runtime are not freed with the scene.
            videoRenderTexture.Release();
            Destroy(videoRenderTexture);
        }

        // The material made in Awake is a runtime object too.
        if (skyboxMaterial != null) Destroy(skyboxMaterial);
    }
}
