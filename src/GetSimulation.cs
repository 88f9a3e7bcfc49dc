/*
 * Builds the list from two sources: folders under ContentRoot that hold an info.json, each linked
 * to the server entry with the same key, and GetContent's entries left unmatched. The refresh
 * button asks GetContent to fetch again and spins the icon until OnContentUpdated rebuilds the
 * list. A local item's click hands its folder to SimulationManager and loads scene 2 after a fade.
 * Downloads run here as coroutines that unzip into ContentRoot, stamp info.json and rebuild the
 * list when done.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The menu's simulation library: one item per local simulation in persistentDataPath/Content,
/// then one per server simulation that no local copy has by key.
/// </summary>
public class GetSimulation : MonoBehaviour
{
    [SerializeField] private GameObject simulationPrefab;
    [SerializeField] private Transform listParent;
    [SerializeField] private Button refreshButton;
    [SerializeField] private RefreshIcon refreshIcon;
    [SerializeField] private float fadeDuration = 0.5f;
    [SerializeField] private string serverUrl = "https://content-server.example";

    private string ContentRoot => Path.Combine(Application.persistentDataPath, "Content");

    void Start()
    {
        if (GetContent.Instance != null)
            GetContent.Instance.OnContentUpdated += OnContentUpdated;

        if (refreshButton != null)
            refreshButton.onClick.AddListener(OnRefreshClicked);

        RefreshSimulations();
    }

    /// <summary>
    /// The icon stops only in OnContentUpdated, so it spins until GetContent raises that event.
    /// </summary>
    private void OnRefreshClicked()
    {
        if (refreshIcon != null) refreshIcon.StartSpinning();
        GetContent.Instance?.Refresh();
    }

    private void OnContentUpdated()
    {
        if (refreshIcon != null) refreshIcon.StopSpinning();
        RefreshSimulations();
    }

    public void RefreshSimulations()
    {
        foreach (Transform child in listParent)
            Destroy(child.gameObject);

        // Without GetContent, only local folders are listed.
        List<ServerSimulation> serverSimulations = GetContent.Instance != null
            ? GetContent.Instance.Simulations : new List<ServerSimulation>();
        HashSet<string> localKeys = new HashSet<string>();

        if (Directory.Exists(ContentRoot))
        {
            foreach (string folder in Directory.GetDirectories(ContentRoot))
            {
                string infoPath = Path.Combine(folder, "info.json");
                if (!File.Exists(infoPath)) continue;

                SimulationData data = JsonUtility.FromJson<SimulationData>(File.ReadAllText(infoPath));
                // A local copy with an empty key is never linked to a server entry and never hides
                // one. Example: local folders with keys a and empty, and server keys a and b. The
                // first folder is linked to server a, the second has no server, and only b appears
                // below as server-only.
                ServerSimulation server = string.IsNullOrEmpty(data.key) ? null
                    : serverSimulations.Find(s => s.metadata != null && s.metadata.key == data.key);
                if (!string.IsNullOrEmpty(data.key)) localKeys.Add(data.key);

                string thumbnailPath = string.IsNullOrEmpty(data.thumbnail) ? null : Path.Combine(folder, data.thumbnail);
                // A thumbnail named in info.json but missing on disk is passed as null rather than
                // as a broken path.
                if (thumbnailPath != null && !File.Exists(thumbnailPath)) thumbnailPath = null;

                SimulationPrefab item = CreateItem();
                item.Initialize(data, thumbnailPath, folder, server, this);
                item.GetComponent<Button>().onClick.AddListener(() => OpenSimulation(folder));
            }
        }

        foreach (ServerSimulation server in serverSimulations)
        {
            // Entries with null metadata are always shown as server-only, since they have no key
            // to compare.
            if (server.metadata != null && localKeys.Contains(server.metadata.key)) continue;

            SimulationPrefab item = CreateItem();
            item.InitializeServerOnly(server, this);
            item.GetComponent<Button>().onClick.AddListener(item.TriggerDownload);
        }
    }

    private SimulationPrefab CreateItem()
    {
        return Instantiate(simulationPrefab, listParent).GetComponent<SimulationPrefab>();
    }

    private void OpenSimulation(string folderPath)
    {
        // The folder is set and its data loaded before the fade starts, so SimulationManager is
        // ready when scene 2 loads.
        SimulationManager.Instance.folderPath = folderPath;
        SimulationManager.Instance.LoadSimulationData();
        StartCoroutine(TransitionToSimulation());
    }

    private IEnumerator TransitionToSimulation()
    {
        FadeCanvas.Instance.FadeIn(fadeDuration);
        yield return new WaitForSeconds(fadeDuration);
        // Build index 2. The wait lets the fade run its full length before the scene changes.
        SceneManager.LoadScene(2);
    }

    public void DownloadNew(ServerSimulation server, SimulationPrefab item)
    {
        StartCoroutine(Download(server, item, null));
    }

    public void DownloadUpdate(SimulationData local, ServerSimulation server, SimulationPrefab item)
    {
        // Differs from DownloadNew only in the progress message.
        StartCoroutine(Download(server, item, "Updating..."));
    }

    /// <summary>
    /// The zip replaces the folder Content/contentName, and info.json takes the server's key and version.
    /// </summary>
    private IEnumerator Download(ServerSimulation server, SimulationPrefab item, string message)
    {
        // The request URL and temp zip use server.name, while the install folder uses
        // metadata.contentName, so the two names can differ.
        string tempZipPath = Path.Combine(Path.GetTempPath(), server.name + ".zip");
        bool success = false;

        using (UnityWebRequest www = UnityWebRequest.Get($"{serverUrl}/download/{server.name}"))
        {
            www.downloadHandler = new DownloadHandlerFile(tempZipPath) { removeFileOnAbort = true };
            string token = SessionManager.Instance?.Token;
            if (!string.IsNullOrEmpty(token))
                www.SetRequestHeader("Authorization", $"Bearer {token}");

            UnityWebRequestAsyncOperation operation = www.SendWebRequest();
            // Polling each frame, instead of yielding the operation, lets the item show
            // downloadProgress as it grows.
            while (!operation.isDone)
            {
                item.UpdateProgress(www.downloadProgress, message);
                yield return null;
            }

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    string folder = Path.Combine(ContentRoot, server.metadata.contentName);
                    // The old folder is deleted first because ZipFile.ExtractToDirectory throws
                    // when a file it would write already exists. A leftover copy would also keep
                    // files that the new zip no longer has.
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    ZipFile.ExtractToDirectory(tempZipPath, folder);

                    string infoPath = Path.Combine(folder, "info.json");
                    SimulationData data = JsonUtility.FromJson<SimulationData>(File.ReadAllText(infoPath));
                    // Stamping the server's key lets the next RefreshSimulations link this folder
                    // to its server entry and drop the server-only item.
                    data.key = server.metadata.key;
                    data.version = server.metadata.version;
                    File.WriteAllText(infoPath, JsonUtility.ToJson(data, true));
                    success = true;
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"Failed to install simulation: {ex.Message}");
                }
            }
            else
            {
                Debug.LogError($"Download failed: {www.error}");
            }
        }

        if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
        item.UpdateProgress(1f, message);
        // This is reported before RefreshSimulations, which destroys every item in the list, this
        // one included.
        item.OnDownloadComplete(success);
        RefreshSimulations();
    }

    void OnDestroy()
    {
        if (GetContent.Instance != null)
            GetContent.Instance.OnContentUpdated -= OnContentUpdated;
        if (refreshButton != null)
            refreshButton.onClick.RemoveListener(OnRefreshClicked);
    }
}
