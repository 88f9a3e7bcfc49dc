/*
 * Uploads the open simulation folder to a server in a fixed sequence run by one coroutine. A click
 * first passes offline, data and ownership checks. The flow then requests a fresh thumbnail and
 * waits for it, zips the folder into the temp directory, sends metadata with the thumbnail to get
 * an upload token, streams the zip with that token and deletes the zip. On success the server's
 * key and version go into info.json and SimulationManager. Once the button is disabled, each
 * outcome ends by resetting the progress bar, enabling the button again and showing a message. The
 * small classes are the JSON shapes of the request and the two responses, plus the result passed
 * back from streaming.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.IO.Compression;
using System.Collections;
using UnityEngine.Networking;
using System;

/// <summary>
/// Request body for the init call. JsonUtility serializes it, so the field names are the JSON keys.
/// </summary>
[Serializable]
public class UploadInitRequest
{
    public string contentName;
    public string name;
    public string subject;
    public int year;
    public string key;
    public string version;
    public string owner;
    public string thumbnail;
    public string[] topics;
}

/// <summary>
/// Init response. Only the token is read, and a missing token counts as failure.
/// </summary>
[Serializable]
public class MetadataResponse
{
    public bool success;
    public string token;
}

[Serializable]
public class UploadResponse
{
    public bool success;
    public string key;
    public string version;
}

/// <summary>
/// Built from UploadResponse. The stream step passes null instead when the request or the parsing
/// fails.
/// </summary>
public class UploadResult
{
    public bool success;
    public string key;
    public string version;
}

public class UploadManager : MonoBehaviour
{
    [SerializeField] private string uploadUrl = "https://upload-server.example";
    [SerializeField] private Button uploadButton;
    [SerializeField] private GameObject progressBarObject;
    [SerializeField] private Image progressBarFill;
    [SerializeField] private TextMeshProUGUI progressText;
    [SerializeField] private GameObject notificationPanel;

    private void Start()
    {
        uploadButton?.onClick.AddListener(OnUploadClicked);
        progressBarObject?.SetActive(false);
        // Offline sessions start with the button disabled, and the click handler checks again.
        if (SessionState.Instance != null && SessionState.Instance.IsOffline)
            uploadButton.interactable = false;
    }

    void OnUploadClicked()
    {
        if (SessionState.Instance != null && SessionState.Instance.IsOffline)
        {
            ShowNotification("Upload not available in offline mode");
            return;
        }
        if (SimulationManager.Instance == null)
        {
            ShowNotification("No simulation data found!");
            return;
        }
        // A student may upload only a simulation with no owner or one owned by their own id; other
        // sessions skip this check.
        if (SessionManager.Instance != null && SessionManager.Instance.IsStudent && 
            !string.IsNullOrEmpty(SimulationManager.Instance.owner) && 
            SimulationManager.Instance.owner != SessionManager.Instance.OwnerId)
        {
            ShowNotification("You can only upload your own simulations");
            return;
        }
        StartCoroutine(UploadSimulation());
    }

    IEnumerator UploadSimulation()
    {
        string folderPath = SimulationManager.Instance.folderPath;
        
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
        {
            ShowNotification("Simulation folder not found!");
            yield break;
        }

        // Off until this upload has finished, so a second click cannot start another one over the
        // same temp zip.
        if (uploadButton != null) uploadButton.interactable = false;

        // Kept hidden while the thumbnail is taken, so the capture shows no progress bar.
        progressBarObject?.SetActive(false);
        ScreenshotManager.RequestScreenshot();
        // Polled once per frame for as long as it takes a ScreenshotManager to raise the ready
        // flag.
        while (!ScreenshotManager.IsScreenshotReady)
        {
            yield return null;
        }

        progressBarObject?.SetActive(true);
        UpdateProgress(0.15f, "Compressing...");

        // Named after contentName, so "Demo" becomes Demo.zip in the temp folder. A leftover file
        // of that name is removed first, since CreateFromDirectory fails when the target exists.
        string tempZipPath = Path.Combine(Path.GetTempPath(), SimulationManager.Instance.contentName + ".zip");
        if (File.Exists(tempZipPath))
        {
            File.Delete(tempZipPath);
        }

        // The callback sets this on both the success and the failure path.
        bool compressed = true;
        yield return StartCoroutine(CompressFolder(folderPath, tempZipPath, r => compressed = r));

        if (!compressed)
        {
            if (File.Exists(tempZipPath))
            {
                File.Delete(tempZipPath);
            }
            yield return FinishWithNotification("Compression failed!");
            yield break;
        }

        UpdateProgress(0.3f, "Preparing upload...");

        string uploadToken = null;
        // The callback gives null on any failure, and an empty token is treated the same way.
        yield return StartCoroutine(SendMetadata(t => uploadToken = t));

        if (string.IsNullOrEmpty(uploadToken))
        {
            if (File.Exists(tempZipPath))
            {
                File.Delete(tempZipPath);
            }
            yield return FinishWithNotification("Upload init failed!");
            yield break;
        }

        UpdateProgress(0.4f, "Uploading...");

        UploadResult result = null;
        yield return StartCoroutine(StreamZipFile(tempZipPath, uploadToken, r => result = r));

        // Removed whatever the upload's outcome.
        if (File.Exists(tempZipPath))
        {
            File.Delete(tempZipPath);
        }

        if (result != null && result.success)
        {
            UpdateProgress(0.95f, "Updating metadata...");
            UpdateLocalInfoJson(result.key, result.version);
        }

        yield return FinishWithNotification(result != null && result.success ? "Upload successfully" : "Upload failed");
    }

    IEnumerator FinishWithNotification(string message)
    {
        ResetProgressBar();
        if (uploadButton != null) uploadButton.interactable = true;
        // A short pause after the bar hides, before the message appears.
        yield return new WaitForSeconds(0.3f);
        ShowNotification(message);
    }

    IEnumerator CompressFolder(string sourcePath, string zipPath, Action<bool> callback)
    {
        // Yielding a frame first lets the "Compressing..." text render before the blocking zip
        // call holds up the frame.
        yield return null;
        try
        {
            // Passing false leaves out the base folder, so its contents sit at the zip root.
            ZipFile.CreateFromDirectory(sourcePath, zipPath, System.IO.Compression.CompressionLevel.Fastest, false);
            callback?.Invoke(true);
        }
        catch (Exception e)
        {
            Debug.LogError($"Compression failed: {e.Message}");
            callback?.Invoke(false);
        }
        yield return null;
    }

    IEnumerator SendMetadata(Action<string> callback)
    {
        // Taking the cache here empties it, so a later upload needs a new capture.
        byte[] thumbnailBytes = ScreenshotManager.ConsumeThumbnailCache();

        UploadInitRequest requestData = new UploadInitRequest
        {
            contentName = SimulationManager.Instance.contentName,
            name = SimulationManager.Instance.simulationName,
            subject = SimulationManager.Instance.subject,
            year = SimulationManager.Instance.year,
            key = SimulationManager.Instance.key ?? "",
            version = SimulationManager.Instance.version ?? "",
            owner = SimulationManager.Instance.owner ?? SessionManager.Instance?.OwnerId ?? "",
            thumbnail = thumbnailBytes != null ? Convert.ToBase64String(thumbnailBytes) : "",
            topics = SimulationManager.Instance.topics ?? new string[0]
        };

        string json = JsonUtility.ToJson(requestData);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);

        using (UnityWebRequest www = new UnityWebRequest($"{uploadUrl}/upload/init", "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + SessionManager.Instance.Token);
            // In seconds.
            www.timeout = 30;

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    // A body with no token field gives a null token, which the caller treats as
                    // failure.
                    MetadataResponse response = JsonUtility.FromJson<MetadataResponse>(www.downloadHandler.text);
                    callback?.Invoke(response.token);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse init response: {e.Message}");
                    callback?.Invoke(null);
                }
            }
            else
            {
                Debug.LogError($"Metadata upload failed: {www.error}");
                callback?.Invoke(null);
            }
        }
    }

    IEnumerator StreamZipFile(string zipPath, string token, Action<UploadResult> callback)
    {
        using (UnityWebRequest www = new UnityWebRequest(
            $"{uploadUrl}/upload/package?token=" + token, "POST"))
        {
            // UploadHandlerFile reads the zip from disk while sending rather than loading it into
            // memory first.
            www.uploadHandler = new UploadHandlerFile(zipPath);
            www.uploadHandler.contentType = "application/zip";
            www.downloadHandler = new DownloadHandlerBuffer();
            // Ten minutes, against 30 seconds for the init call.
            www.timeout = 600;
            // Sends the body without first waiting for a 100 Continue reply.
            www.useHttpContinue = false;

            var operation = www.SendWebRequest();

            while (!operation.isDone)
            {
                // Upload progress maps to 40 to 90 percent overall. Half sent gives 0.4 + 0.5 ×
                // 0.5 = 0.65, shown as "Uploading... 50% (65%)".
                UpdateProgress(0.4f + www.uploadProgress * 0.5f, $"Uploading... {(int)(www.uploadProgress * 100)}%");
                yield return null;
            }

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    UploadResponse response = JsonUtility.FromJson<UploadResponse>(www.downloadHandler.text);
                    // Set as soon as the body parses, before the caller checks the success flag.
                    UpdateProgress(1f, "Complete!");
                    // A 200 answer can still report failure through its success flag.
                    callback?.Invoke(new UploadResult
                    {
                        success = response.success,
                        key = response.key,
                        version = response.version
                    });
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse response: {e.Message}");
                    callback?.Invoke(null);
                }
            }
            else
            {
                Debug.LogError($"Upload failed: {www.error}");
                callback?.Invoke(null);
            }
        }
    }

    void UpdateLocalInfoJson(string serverKey, string serverVersion)
    {
        string infoPath = Path.Combine(SimulationManager.Instance.folderPath, "info.json");
        // Without info.json, the in-memory key and version stay unchanged too.
        if (!File.Exists(infoPath)) return;

        try
        {
            string existingJson = File.ReadAllText(infoPath);
            SimulationData data = JsonUtility.FromJson<SimulationData>(existingJson);

            data.key = serverKey;
            data.version = serverVersion;

            File.WriteAllText(infoPath, JsonUtility.ToJson(data, true));

            // Memory is updated only after the file write succeeds, so the two stay in step.
            SimulationManager.Instance.key = serverKey;
            SimulationManager.Instance.version = serverVersion;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to update info.json: {e.Message}");
        }
    }

    void UpdateProgress(float progress, string message)
    {
        if (progressBarFill != null)
            progressBarFill.fillAmount = progress;
        if (progressText != null)
            progressText.text = $"{message} ({(int)(progress * 100)}%)";
    }

    void ResetProgressBar()
    {
        progressBarObject?.SetActive(false);
        if (progressBarFill != null)
            progressBarFill.fillAmount = 0f;
        if (progressText != null)
            progressText.text = "";
    }

    void ShowNotification(string message)
    {
        // Looks for a direct child named "Text (TMP)". Without it, no notification is shown.
        var textComp = notificationPanel?.transform.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>();
        if (textComp != null)
            StartCoroutine(NotificationHelper.Show(notificationPanel, textComp, message, 3f, 0.5f));
    }

    void OnDestroy()
    {
        uploadButton?.onClick.RemoveListener(OnUploadClicked);
    }
}
