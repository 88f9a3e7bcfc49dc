/*
 * Asks the content server for the current PC build and, on a later request, downloads that build
 * into the app's persistent data folder. VersionCheckRoutine stores the download URL and file name
 * from the reply, and DownloadRoutine reads them, so a successful CheckVersion must come before
 * DownloadUpdate has anything to fetch. Results reach callers only through the events. After the
 * download, Explorer opens on the saved file and the application quits.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public class VersionCheckResponse
{
    public string platform;
    public string version;
    public string file;
    public string download;
}

public class AppUpdater : MonoBehaviour
{
    /// <summary>
    /// Carries whether the server version differs from Application.version, plus the server's
    /// version string.
    /// </summary>
    public event Action<bool, string> OnVersionChecked;
    public event Action<string> OnCheckFailed;
    public event Action<float> OnDownloadProgress;
    public event Action OnDownloadComplete;
    public event Action<string> OnDownloadFailed;

    [SerializeField] private string serverUrl = "https://content-server.example";

    private string downloadUrl;
    private string fileName;

    public void CheckVersion()
    {
        StartCoroutine(VersionCheckRoutine());
    }

    public void DownloadUpdate()
    {
        StartCoroutine(DownloadRoutine());
    }

    private IEnumerator VersionCheckRoutine()
    {
        string url = $"{serverUrl}/check/pc";

        using var request = UnityWebRequest.Get(url);
        request.timeout = 15;
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            OnCheckFailed?.Invoke("Could not reach server");
            yield break;
        }

        // A body that is not a JSON object (empty text, a proxy's page) fails the check, so the
        // start screen does not wait on it.
        VersionCheckResponse response;
        try { response = JsonUtility.FromJson<VersionCheckResponse>(request.downloadHandler.text); }
        catch (ArgumentException) { response = null; }
        if (response == null)
        {
            OnCheckFailed?.Invoke("Invalid server response");
            yield break;
        }

        downloadUrl = response.download;
        fileName = response.file;
        // Any difference counts as an update, not only a higher number: a server "1.0.0" against a
        // local "1.0.1" still reports true.
        OnVersionChecked?.Invoke(response.version != Application.version, response.version);
    }

    private IEnumerator DownloadRoutine()
    {
        if (string.IsNullOrEmpty(downloadUrl))
        {
            OnDownloadFailed?.Invoke("No download URL available");
            yield break;
        }

        string savePath = Path.Combine(Application.persistentDataPath, Path.GetFileName(fileName));
        // A file left from an earlier download is removed first, so the handler writes a fresh
        // one.
        if (File.Exists(savePath)) File.Delete(savePath);

        using (var request = UnityWebRequest.Get(downloadUrl))
        {
            request.downloadHandler = new DownloadHandlerFile(savePath) { removeFileOnAbort = true };
            // The request is not yielded on, so the loop below can poll it each frame and report
            // downloadProgress, which runs from 0 to 1.
            request.SendWebRequest();

            while (!request.isDone)
            {
                OnDownloadProgress?.Invoke(request.downloadProgress);
                yield return null;
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                OnDownloadFailed?.Invoke("Download failed");
                yield break;
            }
        }

        // Runs only after the using block has disposed the request and its file handler.
        OnDownloadComplete?.Invoke();
        LaunchInstaller(savePath);
    }

    private void LaunchInstaller(string path)
    {
        // Explorer's /select switch takes backslash paths, while Unity's paths use forward
        // slashes; the window opens with the file highlighted.
        path = path.Replace("/", "\\");
        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
        Application.Quit();
    }
}
