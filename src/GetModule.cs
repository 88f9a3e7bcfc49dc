/*
 * Turns GetContent's module list into clickable entries under listParent, rebuilt on every
 * OnContentUpdated until OnDestroy unsubscribes. A bundle file already at the local path counts as
 * installed and is loaded with no request. Otherwise the coroutine fetches
 * serverUrl/download/fileName, adding the session token as a bearer header when there is one. On
 * failure it logs the error, removes any partial file and does not load, so a later click starts
 * over.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The menu's module list: one button per PC module of GetContent, rebuilt when the content is
/// fetched again. A click downloads the bundle to persistentDataPath/Modules when needed, then
/// hands it to ModuleLoader.
/// </summary>
public class GetModule : MonoBehaviour
{
    [SerializeField] private GameObject modulePrefab;
    [SerializeField] private Transform listParent;
    [SerializeField] private float fadeDuration = 0.5f;
    [SerializeField] private string serverUrl = "https://content-server.example";

    void Start()
    {
        if (GetContent.Instance != null)
            GetContent.Instance.OnContentUpdated += RefreshModules;
        RefreshModules();
    }

    public void RefreshModules()
    {
        // Destroy takes effect at the end of the frame, so the old items are still children while
        // new ones are added. Clearing first keeps entries from doubling on each refresh.
        foreach (Transform child in listParent)
            Destroy(child.gameObject);

        if (GetContent.Instance == null) return;

        foreach (ModuleMetadata metadata in GetContent.Instance.Modules)
        {
            if (!metadata.isPC) continue;

            LocalModule module = new LocalModule
            {
                bundlePath = Path.Combine(Application.persistentDataPath, "Modules", metadata.fileName),
                metadata = metadata
            };

            GameObject item = Instantiate(modulePrefab, listParent);
            item.GetComponentInChildren<TextMeshProUGUI>().text = metadata.moduleName;
            // Each iteration captures its own module, so every button opens the module it was
            // built for.
            item.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(OpenModule(module)));
        }
    }

    private IEnumerator OpenModule(LocalModule module)
    {
        if (!File.Exists(module.bundlePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(module.bundlePath));
            using (UnityWebRequest www = UnityWebRequest.Get($"{serverUrl}/download/{module.metadata.fileName}"))
            {
                www.downloadHandler = new DownloadHandlerFile(module.bundlePath) { removeFileOnAbort = true };
                string token = SessionManager.Instance?.Token;
                if (!string.IsNullOrEmpty(token))
                    www.SetRequestHeader("Authorization", $"Bearer {token}");

                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"Module download failed: {www.error}");
                    // removeFileOnAbort covers only aborted requests. A file left by any other
                    // failed request would be taken as installed on the next click.
                    if (File.Exists(module.bundlePath)) File.Delete(module.bundlePath);
                    yield break;
                }
            }
        }

        ModuleLoader.Instance.Load(module.bundlePath, fadeDuration);
    }

    void OnDestroy()
    {
        if (GetContent.Instance != null)
            GetContent.Instance.OnContentUpdated -= RefreshModules;
    }
}
