/*
 * Draws the selected scene's 360 sky through a single instance. Images are decoded into textures
 * cached by full path, and .mp4 files play through a looping VideoPlayer into a render texture;
 * either one becomes the main texture of a Panoramic skybox material. ReloadSkybox fades, loads
 * the sky of the scene tracked by CurrentSceneIndex, waits for hotspots and media to reload, then
 * fades back. LoadInitialSkybox loads without fading, and PreloadAll fills the cache ahead of
 * time. While InputBlocker blocks input, a playing video is paused and later resumed.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

public class LoadSkybox : MonoBehaviour
{
    public static LoadSkybox Instance { get; private set; }

    [SerializeField] private CurrentSceneIndex currentSceneIndex;
    [SerializeField] private float transitionDuration = 0.5f;
    [SerializeField] private List<string> sceneSkyboxPaths = new List<string>();

    private Material skyboxMaterial;
    private VideoPlayer videoPlayer;
    private RenderTexture videoRenderTexture;
    private bool wasPausedByBlocker = false;
    private bool videoReady = false;

    void Awake()
    {
        // Only the first instance is kept; a later one destroys its GameObject and returns before
        // creating a material or player.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        CreateSkyboxMaterial();
        SetupVideoPlayer();
        // A black sky shows until a scene's file is loaded; with no scenes, the default sky stays.
        if (SimulationManager.Instance?.scenes?.Length > 0)
            ApplyBlackSkybox();
    }

    void Update()
    {
        if (videoPlayer == null) return;
        // Only a video paused here is resumed, so one that was stopped stays stopped.
        if (InputBlocker.IsInputBlocked && videoPlayer.isPlaying) { videoPlayer.Pause(); wasPausedByBlocker = true; }
        else if (!InputBlocker.IsInputBlocked && wasPausedByBlocker) { videoPlayer.Play(); wasPausedByBlocker = false; }
    }

    void CreateSkyboxMaterial()
    {
        skyboxMaterial = new Material(Shader.Find("Skybox/Panoramic"));
        skyboxMaterial.SetFloat("_Exposure", 1f);
        skyboxMaterial.SetFloat("_Rotation", 0f);
    }

    void ApplyBlackSkybox()
    {
        Texture2D black = new Texture2D(1, 1, TextureFormat.RGB24, false);
        black.SetPixel(0, 0, Color.black);
        black.Apply();
        ApplyTexture(black);
    }

    void SetupVideoPlayer()
    {
        // The player is parented to this object, so it is destroyed along with it.
        videoPlayer = new GameObject("VideoPlayer360").AddComponent<VideoPlayer>();
        videoPlayer.transform.SetParent(transform);
        videoPlayer.playOnAwake = false;
        videoPlayer.isLooping = true;
        videoPlayer.skipOnDrop = true;
        videoPlayer.renderMode = VideoRenderMode.RenderTexture;
        videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        // The 2:1 shape matches a full equirectangular panorama, and depth 0 means the texture has
        // no depth buffer.
        videoRenderTexture = new RenderTexture(4096, 2048, 0)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
        };
        videoPlayer.targetTexture = videoRenderTexture;
    }

    /// <summary>
    /// Keyed by full path and shared by LoadImage and PreloadAll; OnDestroy destroys every texture
    /// in it.
    /// </summary>
    private Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Builds one readable line per scene, such as Scene 2 (Video) followed by its full path; only
    /// .mp4 is labelled Video.
    /// </summary>
    void BuildSkyboxPathList()
    {
        sceneSkyboxPaths.Clear();
        if (SimulationManager.Instance?.scenes == null) return;
        for (int i = 0; i < SimulationManager.Instance.scenes.Length; i++)
        {
            var scene = SimulationManager.Instance.scenes[i];
            if (string.IsNullOrEmpty(scene.skybox))
                sceneSkyboxPaths.Add($"Scene {i + 1}: [empty]");
            else
            {
                string fullPath = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{i + 1}", scene.skybox);
                string type = Path.GetExtension(scene.skybox).ToLower() == ".mp4" ? "Video" : "Image";
                sceneSkyboxPaths.Add($"Scene {i + 1} ({type}): {fullPath}");
            }
        }
    }

    /// <summary>
    /// Drops the textures cached for a file or folder the app replaced or moved.
    /// </summary>
    public void ForgetCachedImages(string path) => LoadSimulationData.ForgetPaths(textureCache, path);

    public IEnumerator LoadInitialSkybox()
    {
        BuildSkyboxPathList();
        yield return StartCoroutine(LoadCurrentScene());
    }

    public void ReloadSkybox()
    {
        BuildSkyboxPathList();
        StartCoroutine(ReloadWithFade());
    }

    /// <summary>
    /// Hotspots and media reload only after the sky is loaded, and the fade back starts only after
    /// both finish.
    /// </summary>
    IEnumerator ReloadWithFade()
    {
        FadeCanvas.Instance.FadeIn(transitionDuration);
        yield return new WaitForSeconds(transitionDuration);
        yield return StartCoroutine(LoadCurrentScene());
        if (LoadHotspot360.Instance != null)
            yield return StartCoroutine(LoadHotspot360.Instance.DoReload());
        if (LoadMedia360.Instance != null)
            yield return StartCoroutine(LoadMedia360.Instance.DoReload());
        FadeCanvas.Instance.FadeOut(transitionDuration);
    }

    IEnumerator LoadCurrentScene()
    {
        if (SimulationManager.Instance?.scenes == null || currentSceneIndex == null) yield break;

        int index = currentSceneIndex.sceneIndex;
        // The tracker is 1-based; 0, or an index past the last scene, leaves the current sky.
        if (index <= 0 || index > SimulationManager.Instance.scenes.Length) yield break;

        SceneData scene = SimulationManager.Instance.scenes[index - 1];
        if (string.IsNullOrEmpty(scene.skybox)) yield break;

        string path = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{index}", scene.skybox);
        // A missing file is logged, and the sky is left as it was.
        if (!File.Exists(path)) { Debug.LogError("Skybox not found: " + path); yield break; }

        // Only .mp4, in any case, plays as video; every other extension is decoded as an image.
        if (Path.GetExtension(path).ToLower() == ".mp4")
            yield return StartCoroutine(LoadVideo(path));
        else
            LoadImage(path);
    }

    void LoadImage(string path)
    {
        // A video paused by the blocker is stopped too, so unblocking does not play it behind the
        // image.
        if (videoPlayer.isPlaying || wasPausedByBlocker) videoPlayer.Stop();
        wasPausedByBlocker = false;
        // A file that fails to decode is cached and applied as the 2x2 placeholder all the same, so
        // reloading it does not create another texture.
        if (!textureCache.TryGetValue(path, out var tex))
        {
            tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.LoadImage(File.ReadAllBytes(path));
            textureCache[path] = tex;
        }
        if (tex != null) ApplyTexture(tex);
    }

    /// <summary>
    /// Decodes each image sky not yet cached, yielding a frame after each one so the work is spread
    /// out; videos and missing files are skipped.
    /// </summary>
    public IEnumerator PreloadAll()
    {
        if (SimulationManager.Instance?.scenes == null) yield break;
        for (int i = 0; i < SimulationManager.Instance.scenes.Length; i++)
        {
            var scene = SimulationManager.Instance.scenes[i];
            if (string.IsNullOrEmpty(scene.skybox) || Path.GetExtension(scene.skybox).ToLower() == ".mp4") continue;

            string path = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{i + 1}", scene.skybox);
            if (File.Exists(path) && !textureCache.ContainsKey(path))
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.LoadImage(File.ReadAllBytes(path));
                textureCache[path] = tex;
                yield return null;
            }
        }
    }

    IEnumerator LoadVideo(string path)
    {
        if (videoPlayer.isPlaying) videoPlayer.Stop();
        // Reset before subscribing, so the wait below is for this file's first frame.
        videoReady = false;

        // Frame events are needed only to learn when the first frame arrives, and they are turned
        // off in that handler.
        videoPlayer.sendFrameReadyEvents = true;
        // The handlers remove themselves once the first frame comes or the video fails, so calling
        // this again does not stack them.
        videoPlayer.frameReady += OnFirstFrameReady;
        videoPlayer.prepareCompleted += OnVideoPrepared;
        videoPlayer.errorReceived += OnVideoError;

        videoPlayer.url = path;
        // Preparation runs asynchronously; the loop after it ends on the first frame or on an
        // error, not on preparation alone.
        videoPlayer.Prepare();

        while (!videoReady) yield return null;
    }

    void ApplyTexture(Texture texture)
    {
        skyboxMaterial.SetTexture("_MainTex", texture);
        RenderSettings.skybox = skyboxMaterial;
        // Recomputes ambient lighting from the new skybox.
        DynamicGI.UpdateEnvironment();
    }

    void OnVideoPrepared(VideoPlayer vp)
    {
        vp.prepareCompleted -= OnVideoPrepared;
        // The render texture replaces the current sky only once the video is prepared, so the old
        // sky stays up while it loads.
        ApplyTexture(videoRenderTexture);
        vp.Play();
    }

    void OnFirstFrameReady(VideoPlayer vp, long frameIdx)
    {
        vp.frameReady -= OnFirstFrameReady;
        vp.errorReceived -= OnVideoError;
        vp.sendFrameReadyEvents = false;
        videoReady = true;
    }

    void OnVideoError(VideoPlayer vp, string message)
    {
        // A file that cannot be prepared or decoded never gives a first frame, so the wait for it
        // ends here.
        vp.frameReady -= OnFirstFrameReady;
        vp.prepareCompleted -= OnVideoPrepared;
        vp.errorReceived -= OnVideoError;
        vp.sendFrameReadyEvents = false;
        videoReady = true;
    }

    /// <summary>
    /// Unsubscribes in case a load is still waiting, then frees the render texture and every cached
    /// texture.
    /// </summary>
    void OnDestroy()
    {
        if (videoPlayer != null)
        {
            videoPlayer.frameReady -= OnFirstFrameReady;
            videoPlayer.prepareCompleted -= OnVideoPrepared;
            videoPlayer.errorReceived -= OnVideoError;
            if (videoPlayer.isPlaying) videoPlayer.Stop();
        }
        if (videoRenderTexture != null) { videoRenderTexture.Release(); Destroy(videoRenderTexture); }
        foreach (var tex in textureCache.Values)
            if (tex != null) Destroy(tex);
        textureCache.Clear();
    }
}
