using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;

public class LocalModule
{
    public string bundlePath;
    public ModuleMetadata metadata;
}

/// <summary>
/// Persistent singleton. It survives scene loads, so LoadCoroutine keeps running while
/// LoadSceneAsync replaces the scene that started it.
/// </summary>
public class ModuleLoader : MonoBehaviour
{
    public static ModuleLoader Instance;

    void Awake()
    {
        // A later copy, for example from reloading its scene, destroys itself so the first
        // instance keeps ownership of loads.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void Load(string bundlePath, float fadeDuration)
    {
        StartCoroutine(LoadCoroutine(bundlePath, fadeDuration));
    }

    /// <summary>
    /// Static so the loaded bundle is tracked across calls. Only one bundle is held at a time.
    /// </summary>
    static AssetBundle loadedBundle;
    static string loadedBundlePath;

    IEnumerator LoadCoroutine(string bundlePath, float fadeDuration)
    {
        // Reuse already-loaded bundle if same path; only the bundle load below is skipped
        if (loadedBundle != null && loadedBundlePath != bundlePath)
        {
            // Different path, unload old one
            loadedBundle.Unload(true);
            loadedBundle = null;
            loadedBundlePath = null;
        }

        FadeCanvas.Instance.FadeIn(fadeDuration);
        // Wait for the fade to fully cover the screen before the scene swap.
        yield return new WaitForSeconds(fadeDuration);

        // Load ModuleScene
        AsyncOperation sceneLoad = SceneManager.LoadSceneAsync(3);
        while (!sceneLoad.isDone)
            yield return null;

        // Wait one more frame for the new scene to initialize
        yield return null;

        // Find the loading UI in the new scene
        ModuleLoadingUI loadingUI = ModuleLoadingUI.Instance;

        loadingUI?.Show();
        loadingUI?.UpdateProgress(0f);

        // Load the bundle asynchronously
        AssetBundleCreateRequest bundleRequest = loadedBundle == null ? AssetBundle.LoadFromFileAsync(bundlePath) : null;

        // Report bundle loading progress (0-50%)
        while (bundleRequest != null && !bundleRequest.isDone)
        {
            // Progress bands: bundle 0 to 0.5, then a scene 0.5 to 1.0 or an asset 0.7 to 0.95.
            // For example, bundle progress 0.6 shows as 30%.
            loadingUI?.UpdateProgress(bundleRequest.progress * 0.5f);
            yield return null;
        }

        if (bundleRequest != null) loadedBundle = bundleRequest.assetBundle;
        // A null bundle means the load failed. The path is not recorded, so the next call loads
        // afresh.
        if (loadedBundle == null)
        {
            loadingUI?.Hide();
            yield break;
        }
        loadedBundlePath = bundlePath;

        // Load everything from the bundle
        string[] scenePaths = loadedBundle.GetAllScenePaths();
        if (scenePaths.Length > 0)
        {
            // If bundle contains a scene, load it additively 
            AsyncOperation bundleLoad = SceneManager.LoadSceneAsync(scenePaths[0], LoadSceneMode.Additive);

            while (!bundleLoad.isDone)
            {
                loadingUI?.UpdateProgress(0.5f + (bundleLoad.progress * 0.5f));
                yield return null;
            }
        }
        else
        {
            // If bundle contains assets, instantiate the first prefab/object we find
            loadingUI?.UpdateProgress(0.7f);

            string[] assetNames = loadedBundle.GetAllAssetNames();
            foreach (string assetName in assetNames)
            {
                AssetBundleRequest assetRequest = loadedBundle.LoadAssetAsync<GameObject>(assetName);
                while (!assetRequest.isDone)
                {
                    loadingUI?.UpdateProgress(0.7f + (assetRequest.progress * 0.25f));
                    yield return null;
                }

                if (assetRequest.asset != null)
                {
                    // Only the first asset that loads as a GameObject is instantiated.
                    Instantiate(assetRequest.asset as GameObject);
                    break;
                }
            }
        }
        
        // Complete
        loadingUI?.UpdateProgress(1f);
        // Short pause so 100% is visible before the panel hides.
        yield return new WaitForSeconds(0.3f);

        loadingUI?.Hide();
        FadeCanvas.Instance.FadeOutDelayed(1f, fadeDuration);
    }
}
