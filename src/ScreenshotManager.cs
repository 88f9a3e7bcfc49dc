/*
 * Produces a JPEG thumbnail of the current simulation on request and hands it over once.
 * RequestScreenshot sets static flags that every instance shares. Whichever instance next runs
 * Start or Update clears the request and then does one of two things: it scales a "default" image
 * from the simulation folder, or it captures the screen, and either way it then raises the ready
 * flag. A capture hides the import menu for that frame, writes thumbnail.jpg and records the name
 * in SimulationManager and info.json. Callers poll IsScreenshotReady, then take the bytes with
 * ConsumeThumbnailCache, which empties the cache.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;

public class ScreenshotManager : MonoBehaviour
{
    [SerializeField] private GameObject importMenu;
    [SerializeField] private int thumbnailWidth = 256;
    [SerializeField] private int thumbnailHeight = 256;
    [SerializeField] private float delayAfterFade = 1f;
    
    /// <summary>
    /// Static, so a request made in one scene is seen by a manager in the next, and the first
    /// instance to check it clears it, so each request is served once.
    /// </summary>
    static bool shouldCapture = false;
    static bool isReady = false;
    static byte[] thumbnailCache;
    
    public static bool IsScreenshotReady => isReady;

    public static void RequestScreenshot()
    {
        shouldCapture = true;
        // Clearing both here makes a poller wait for fresh bytes instead of reading an earlier
        // result.
        isReady = false;
        thumbnailCache = null;
    }

    public static byte[] ConsumeThumbnailCache()
    {
        // A second call after one capture returns null, as does a call when nothing was cached.
        var cache = thumbnailCache;
        thumbnailCache = null;
        return cache;
    }

    bool wasImportMenuActive;
    
    /// <summary>
    /// Runs once, after the first scene loads, giving the start scene a manager; the simulation
    /// scene holds its own, which serves a request made before that scene loaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Initialize()
    {
        new GameObject("ScreenshotManager").AddComponent<ScreenshotManager>();
    }

    void Start()
    {
        // Start serves a request already pending when this manager appears and waits for the scene
        // in CaptureSceneThumbnail. Update serves requests made later and captures at the end of
        // the current frame.
        if (!shouldCapture) return;
        shouldCapture = false;
        
        // Check for custom thumbnail first
        if (LoadCustomThumbnailCache())
        {
            isReady = true;
        }
        else
        {
            StartCoroutine(CaptureSceneThumbnail());
        }
    }

    void Update()
    {
        if (!shouldCapture) return;
        shouldCapture = false;
        
        // Check for custom thumbnail first
        if (LoadCustomThumbnailCache())
        {
            isReady = true;
        }
        else
        {
            StartCoroutine(CaptureThumbnail());
        }
    }

    /// <summary>
    /// False when no default image could be cached, so the caller captures the scene instead.
    /// </summary>
    bool LoadCustomThumbnailCache()
    {
        string folderPath = SimulationManager.Instance?.folderPath;
        if (string.IsNullOrEmpty(folderPath)) return false;
        
        // Checked in this order, so default.png wins over the JPEG names, and the first file found
        // decides the result even when it fails to decode.
        string[] extensions = { ".png", ".jpg", ".jpeg" };
        foreach (var ext in extensions)
        {
            string path = Path.Combine(folderPath, $"default{ext}");
            if (File.Exists(path))
            {
                // LoadImage replaces the 2x2 size with the image's own dimensions.
                Texture2D tex = new Texture2D(2, 2);
                // An undecodable image leaves no cache, and a capture is made in its place.
                if (!tex.LoadImage(File.ReadAllBytes(path)))
                {
                    Destroy(tex);
                    return false;
                }
                // Stretched with no aspect kept: a 1920x1080 file becomes 256x256 with the default
                // settings.
                var resized = ResizeTexture(tex, thumbnailWidth, thumbnailHeight);
                Destroy(tex);
                // Unlike a capture, a default image is only cached, not written to disk.
                thumbnailCache = resized.EncodeToJPG(75);
                Destroy(resized);
                return true;
            }
        }
        return false;
    }

    void SetImportMenuActive(bool active)
    {
        if (importMenu == null) return;
        // Hiding stores the current state before switching off. Showing restores that stored
        // state, so a menu that was closed stays closed.
        if (!active)
            wasImportMenuActive = importMenu.activeSelf;
        importMenu.SetActive(active ? wasImportMenuActive : false);
    }

    IEnumerator CaptureThumbnail()
    {
        SetImportMenuActive(false);
        // The menu was switched off before rendering, so the end-of-frame capture no longer
        // contains it.
        yield return new WaitForEndOfFrame();
        CaptureAndSave();
        SetImportMenuActive(true);
        isReady = true;
    }

    IEnumerator CaptureSceneThumbnail()
    {
        // With the default delay this waits 2 seconds before capturing.
        yield return new WaitForSeconds(1 + delayAfterFade);
        // With no folder there is nowhere to save, so the request ends ready with no cache, and
        // ConsumeThumbnailCache then returns null.
        if (string.IsNullOrEmpty(SimulationManager.Instance?.folderPath))
        {
            isReady = true;
            yield break;
        }
        SetImportMenuActive(false);
        yield return new WaitForEndOfFrame();
        CaptureAndSave();
        SetImportMenuActive(true);
        isReady = true;
    }

    void CaptureAndSave()
    {
        Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture();
        Texture2D resized = ResizeTexture(screenshot, thumbnailWidth, thumbnailHeight);
        Destroy(screenshot);
        
        thumbnailCache = resized.EncodeToJPG(75);
        Destroy(resized);
        
        SaveThumbnailToDisk(thumbnailCache);
    }

    void SaveThumbnailToDisk(byte[] bytes)
    {
        string folderPath = SimulationManager.Instance?.folderPath;
        if (string.IsNullOrEmpty(folderPath)) return;

        File.WriteAllBytes(Path.Combine(folderPath, "thumbnail.jpg"), bytes);
        // Stored as a name relative to the simulation folder.
        SimulationManager.Instance.thumbnail = "thumbnail.jpg";

        string infoPath = Path.Combine(folderPath, "info.json");
        // Without info.json, only the in-memory field records the thumbnail.
        if (!File.Exists(infoPath)) return;
        SimulationData data = JsonUtility.FromJson<SimulationData>(File.ReadAllText(infoPath));
        data.thumbnail = "thumbnail.jpg";
        File.WriteAllText(infoPath, JsonUtility.ToJson(data, true));
    }

    Texture2D ResizeTexture(Texture2D source, int width, int height)
    {
        RenderTexture rt = RenderTexture.GetTemporary(width, height);
        // ReadPixels reads from RenderTexture.active, so the scaled target is made active first
        // and cleared after reading.
        RenderTexture.active = rt;
        Graphics.Blit(source, rt);

        // RGB24 has no alpha, which the JPEG output does not keep anyway.
        Texture2D result = new Texture2D(width, height, TextureFormat.RGB24, false);
        result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        result.Apply();

        RenderTexture.active = null;
        RenderTexture.ReleaseTemporary(rt);

        return result;
    }
}
